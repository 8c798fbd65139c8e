using System.Text.Json;
using TcmbKur.Core.Data;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Setup;

/// <summary>
/// <c>TcmbKur.App logo-dbs [--server .] [--user x --password y] [--tara]</c>
///
/// Logo veritabanı listesini <b>bu sürecin kendi hesabıyla</b> üretir ve tek bir
/// JSON satırı olarak stdout'a yazar; tanılama iletileri stderr'e gider.
/// <c>--tara</c> verilirse açık sunucu yerine yerel SQL örnekleri taranır.
/// </summary>
public static class LogoDbKomutu
{
    public const string Komut = "logo-dbs";

    public static bool IsCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Komut, StringComparison.OrdinalIgnoreCase);

    public static string Deger(string[] args, string ad, string varsayilan)
    {
        // The scan stops one short of the end so a flag always has a following value; a flag given
        // last is ignored. The first occurrence wins.
        for (var i = 1; i < args.Length - 1; i++)
            if (string.Equals(args[i], ad, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return varsayilan;
    }

    public static string SunucuArgumani(string[] args) => Deger(args, "--server", ".");
    public static string KullaniciArgumani(string[] args) => Deger(args, "--user", "");

    /// Parola önce <c>--password</c>'den, yoksa <c>TCMBKUR_SQL_PW</c> ortam değişkeninden
    /// okunur; ikisi de yoksa boş döner.
    public static string ParolaArgumani(string[] args) =>
        Deger(args, "--password", "") is { Length: > 0 } p ? p
        : Environment.GetEnvironmentVariable("TCMBKUR_SQL_PW") is { } ev ? ev : "";

    /// Yerel SQL örneklerinin taranması istendi mi?
    public static bool TaraMi(string[] args) => args.Skip(1).Any(a => string.Equals(a, "--tara", StringComparison.OrdinalIgnoreCase));

    public static async Task<int> RunAsync(string[] args)
    {
        // Setting the encoding can throw without an attached console; ignoring it keeps the JSON
        // output.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }

        var tara = TaraMi(args);
        // Scanning on a non-Windows system yields an empty list, giving [] and exit code 0.
        IReadOnlyList<string> oncelikli = tara
            ? (OperatingSystem.IsWindows() ? SqlOrnekKesfi.YerelSunucular() : [])
            : [SunucuArgumani(args)];

        var kullanici = KullaniciArgumani(args);
        var parola = ParolaArgumani(args);

        var bulunan = new List<object>();
        var hata = 0;
        foreach (var sunucu in oncelikli)
        {
            var baglanti = SqlBaglanti.Olustur(sunucu, "master", kullanici, parola, 15);
            try
            {
                // Each server gets its own 60-second budget, so a slow instance cannot use up the
                // others' time.
                using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var dbler = await LogoDbDiscovery.BulAsync(baglanti, sure.Token);
                foreach (var d in dbler)
                    bulunan.Add(new { sunucu, ad = d.Ad, firmalar = d.FirmaSayisi, donemler = d.ExchangeTabloSayisi });
            }
            catch (Exception ex)
            {
                // In explicit mode there is only one server, so the break just ends the loop after
                // its failure.
                hata++;
                Console.Error.WriteLine($"Logo veritabanlari listelenemedi ({sunucu}): {ex.Message}");
                // Taramada başarısız bir örnek diğer yerel örnekleri atlatmasın.
                if (!tara) break;
            }
        }

        // A JSON array is always written, even when every server failed. A caller parsing stdout
        // then gets [], or entries like {"sunucu":".","ad":"X","firmalar":2,"donemler":4}.
        Console.WriteLine(JsonSerializer.Serialize(bulunan, new JsonSerializerOptions { WriteIndented = false }));
        // Açık verilen sunucu listelenemediyse çıkış kodu 3.
        return !tara && hata > 0 ? 3 : 0;
    }
}
