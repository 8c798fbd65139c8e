/*
 * Chooses and launches a browser for the setup address. Adaylar turns a fixed, ordered list of
 * environment-variable roots and relative paths into candidate executables. Sec keeps the first
 * candidate the supplied predicate accepts, and Komut turns that choice, or its absence, into a
 * start command. Ac wires these to the real environment, File.Exists and Process.Start, and falls
 * back to the shell's default handler when a chosen browser fails to start.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TcmbKur.App.Setup;

/// <summary>
/// Desteklenen tarayıcı adayları ve çalıştırma komutu seçimi. Saf kısım
/// (aday sırası, komut seçimi) ayrı sınanabilir; G/Ç <see cref="Ac"/> içindedir.
/// </summary>
public static class TarayiciSecici
{
    public sealed record Aday(string Ad, string Yol);

    /// <summary>Sabit sıralı özel tarayıcı adayları.</summary>
    private static readonly (string Ad, string Env, string Bagil)[] Kaynaklar =
    {
        ("Edge", "ProgramFiles(x86)", @"Microsoft\Edge\Application\msedge.exe"),
        ("Edge", "ProgramFiles", @"Microsoft\Edge\Application\msedge.exe"),
        ("Chrome", "ProgramFiles", @"Google\Chrome\Application\chrome.exe"),
        ("Chrome", "ProgramFiles(x86)", @"Google\Chrome\Application\chrome.exe"),
        ("Chrome", "LocalAppData", @"Google\Chrome\Application\chrome.exe"),
        ("Firefox", "ProgramFiles", @"Mozilla Firefox\firefox.exe"),
        ("Firefox", "ProgramFiles(x86)", @"Mozilla Firefox\firefox.exe"),
    };

    /// <summary>
    /// Order follows Kaynaklar, so Edge is tried before Chrome and Chrome before Firefox; with
    /// LocalAppData unset the list holds six of the seven entries.
    /// </summary>
    public static IReadOnlyList<Aday> Adaylar(Func<string, string?> ortam)
    {
        var liste = new List<Aday>();
        foreach (var (ad, env, bagil) in Kaynaklar)
        {
            var kok = ortam(env);
            // An unset or blank root is skipped rather than combined into a relative path.
            if (string.IsNullOrWhiteSpace(kok))
            {
                continue;
            }

            liste.Add(new Aday(ad, Path.Combine(kok, bagil)));
        }

        return liste;
    }

    /// <summary>
    /// Returns null when the list is empty or no path passes varMi.
    /// </summary>
    public static Aday? Sec(IReadOnlyList<Aday> adaylar, Func<string, bool> varMi)
        => adaylar.FirstOrDefault(a => varMi(a.Yol));

    /// <summary>Tarayıcı başlatma komutu: dosya, argüman ve kabuk kullanımı.</summary>
    public readonly record struct Baslatma(string Dosya, string Arguman, bool KabukKullan);

    /// <summary>
    /// A found browser is run directly with the URL as its argument; otherwise the URL itself is
    /// handed to the shell, which opens the default handler.
    /// </summary>
    public static Baslatma Komut(Aday? aday, string adres)
        => aday is not null
            ? new Baslatma(aday.Yol, adres, KabukKullan: false)
            : new Baslatma(adres, "", KabukKullan: true);

    public static string? Ac(string adres)
    {
        // Yalnızca gerçekten kurulu bir özel tarayıcıyı seç (File.Exists).
        var aday = Sec(Adaylar(Environment.GetEnvironmentVariable), File.Exists);
        var (dosya, arguman, kabuk) = Komut(aday, adres);
        try
        {
            // Process.Start can return null when the shell hands off to an existing process; the
            // ?. covers that, and Dispose only releases the handle.
            Process.Start(new ProcessStartInfo(dosya, arguman) { UseShellExecute = kabuk })?.Dispose();
            return aday?.Ad ?? "varsayılan";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // Seçilen özel tarayıcı başlatılamazsa varsayılan tarayıcıya düş.
            if (aday is null)
            {
                // The shell launch already failed and there is nothing further to fall back to, so
                // null makes the caller print the manual-paste message.
                return null;
            }

            try
            {
                // Second attempt: the same shell launch that Komut builds when no browser is
                // found.
                Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true })?.Dispose();
                return "varsayılan";
            }
            catch
            {
                // Any failure here also returns null.
                return null;
            }
        }
    }
}
