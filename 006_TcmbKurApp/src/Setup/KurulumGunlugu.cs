/*
 * Tags setup events with source "Kurulum" and writes them through the shared Serilog pipeline.
 * Dosyala adds a sub-logger that keeps only that source and writes it to daily files under logs/
 * in the application base directory. Bilgi, Uyari and Adim write through that tagged logger.
 * SonSatirlar reads back the tail of the newest of those files.
 */
using Serilog;
using Serilog.Events;
using ILogger = Serilog.ILogger;

namespace TcmbKur.App.Setup;

/// <summary>
/// Kurulum sihirbazı, InstallerService ve güncelleyicinin ortak günlüğü.
/// Çalışan exe'nin yanındaki logs/ altına dosyalanır ve genel günlüğe de düşer
/// (Serilog.Log.ForContext).
/// </summary>
public static class KurulumGunlugu
{
    public const string Kaynak = "Kurulum";
    /// <summary>
    /// Log.ForContext binds to the Log.Logger present at type initialisation, so the global logger
    /// must be configured before this class is first touched.
    /// </summary>
    private static readonly ILogger Gunluk = Log.ForContext("SourceContext", Kaynak);

    /// <summary>
    /// The file sink inserts the date between "kurulum-" and ".log", which is why SonSatirlar
    /// searches for "kurulum-*.log".
    /// </summary>
    public static string DosyaDeseni => Path.Combine(Klasor, "kurulum-.log");

    /// <summary>Kurulum olaylarını <see cref="DosyaDeseni"/>'ne dosyalayan alt günlük; program ve kurulum aracı aynı biçimde.</summary>
    public static LoggerConfiguration Dosyala(LoggerConfiguration cfg) => cfg.WriteTo.Logger(alt => alt
        .Filter.ByIncludingOnly(Serilog.Filters.Matching.FromSource(Kaynak))
        .WriteTo.File(DosyaDeseni,
                      rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30,
                      fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

    private static string Klasor =>
        Path.Combine(AppContext.BaseDirectory, "logs");

    public static void Bilgi(string sablon, params object?[] deger) => Gunluk.Information(sablon, deger);
    public static void Uyari(string sablon, params object?[] deger) => Gunluk.Warning(sablon, deger);

    /// <summary>
    /// A failed step is written at Warning and a successful one at Information, so filtering by
    /// level isolates the failures.
    /// </summary>
    public static void Adim(string ad, bool ok, string not) =>
        Gunluk.Write(ok ? LogEventLevel.Information : LogEventLevel.Warning,
            "adım {Adim}: {Sonuc} — {Not}", ad, ok ? "BAŞARILI" : "BAŞARISIZ", not);

    /// <summary>Gösterim için son N satiri; dosya yoksa bos, okunmuyorsa hata satiri.</summary>
    public static IReadOnlyList<string> SonSatirlar(int enFazla = 200)
    {
        try
        {
            // The newest file is chosen by last write time, not by the date in its name.
            var dosya = new DirectoryInfo(Klasor)
                .GetFiles("kurulum-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (dosya is null) return Array.Empty<string>();

            // ReadWrite sharing lets this read succeed while the file sink still holds the file
            // open.
            using var fs = new FileStream(dosya.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var okuyucu = new StreamReader(fs);
            var halka = new LinkedList<string>();
            while (okuyucu.ReadLine() is { } satir)
            {
                halka.AddLast(satir);
                if (halka.Count > enFazla) halka.RemoveFirst();
            }
            return halka.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read errors become a single display line instead of an exception.
            return new[] { "Günlük okunamadı: " + ex.Message };
        }
    }
}
