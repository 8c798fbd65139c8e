namespace TcmbKur.App.Setup;

public static class RunMode
{
    public static AppMode From(string[] args) =>
        args.Any(a => string.Equals(a, "setup", StringComparison.OrdinalIgnoreCase))
            ? AppMode.Setup
            : AppMode.Normal;
}
