// Stand-in for the maker's Erp.Platform package (not served by any registry): the per-machine
// state folders that TcmbKur and its updater keep their files in. Only the members the project
// calls are here.
namespace Erp.Platform;

/// <summary>Makine düzeyindeki durum klasörleri: Windows'ta ProgramData, başka sistemlerde
/// kullanıcının yerel durum klasörü (XDG_STATE_HOME, yoksa ~/.local/state).</summary>
public static class MakineDurumYolu
{
    public const string Alan = "ERP";

    public static string Kok() =>
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetEnvironmentVariable("XDG_STATE_HOME") is { Length: > 0 } xdg
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");

    /// <summary><c>{kök}\ERP\{urun}\{alan}</c>.</summary>
    public static string Klasor(string alan, string urun) => Path.Combine(Kok(), Alan, urun, alan);

    /// <summary><c>{kök}\{agac…}\{urun}</c>: ürünler arası paylaşılan bir ağacın altında ürünün klasörü.</summary>
    public static string AgacAltinda(string[] agac, string urun) => Path.Combine([Kok(), .. agac, urun]);

    /// <summary>Klasörü yalnız sahibinin okuyup yazabileceği hale getirir (Windows dışında 0700).</summary>
    public static void Sertlestir(string klasor)
    {
        Directory.CreateDirectory(klasor);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(klasor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
