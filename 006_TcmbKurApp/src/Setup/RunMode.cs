namespace TcmbKur.App.Setup;

public static class RunMode
{
    public static AppMode From(string[] args) =>
        args.Any(a => string.Equals(a, "setup", StringComparison.OrdinalIgnoreCase))
            ? AppMode.Setup
            : AppMode.Normal;
}

/// <summary>Programın çalışma şekli: normal servis/panel ya da kurulum sihirbazı.</summary>
public enum AppMode
{
    Normal,
    Setup,
}
