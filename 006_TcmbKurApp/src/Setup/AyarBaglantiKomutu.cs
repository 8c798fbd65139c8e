using System.Text;
using TcmbKur.Core.Data;

namespace TcmbKur.App.Setup;

/// <summary>
/// appsettings.Production.json içindeki "ConnectionStrings:TcmbKur" değerini yazan
/// komut. JSON çözümleme + ".yeni" dosyası → atomik taşıma.
/// </summary>
public static class AyarBaglantiKomutu
{
    public const string Komut = "ayarla-baglanti";

    public static bool IsCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], Komut, StringComparison.OrdinalIgnoreCase);

    public static int Run(string[] args)
    {
        // Messages are Turkish, so output is switched to UTF-8. The setter can throw when no
        // console is attached, and that failure is ignored.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { /* konsol yok */ }

        // Tek dize formu; yoksa --server/--db formu denenir.
        string baglanti = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal)
            ? args[1] : "";

        // The flag form is tried only when the first argument after the command starts with "--".
        // Both --server and --db must be non-empty, or the usage text is printed.
        if (baglanti.Length == 0 && args.Length > 1)
        {
            var sunucu = LogoDbKomutu.Deger(args, "--server", "");
            var veritabani = LogoDbKomutu.Deger(args, "--db", "");
            if (sunucu.Length > 0 && veritabani.Length > 0)
                baglanti = SqlBaglanti.Olustur(sunucu, veritabani,
                    LogoDbKomutu.KullaniciArgumani(args), LogoDbKomutu.ParolaArgumani(args), 15);
        }

        // A blank result from either form exits with 2, which keeps 0 for a file that was written.
        if (string.IsNullOrWhiteSpace(baglanti))
        {
            Console.Error.WriteLine("Kullanım: TcmbKur.App.exe ayarla-baglanti \"<bağlantı dizesi>\"");
            Console.Error.WriteLine("    veya: TcmbKur.App.exe ayarla-baglanti --server <sunucu> --db <veritabanı> [--user <kullanıcı>]");
            Console.Error.WriteLine("          (parola: TCMBKUR_SQL_PW ortam değişkeni)");
            return 2;
        }
        var dosya = Yaz(baglanti, Console.Error.WriteLine);
        Console.WriteLine("Bağlantı yazıldı: " + dosya);
        return 0;
    }

    /// <summary>appsettings.Production.json'ın yolu.</summary>
    public static string DosyaYolu => Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");

    /// <summary>Dizeyi mühürleyip yazar; mevcut dosya bozuksa yedeğini alır, uyarır.</summary>
    public static string Yaz(string baglantiDizesi, Action<string>? uyar = null)
    {
        // Only the sealed value is passed on, so the plain connection string never reaches the
        // file.
        var mühürlü = BaglantiSirri.Koru(baglantiDizesi);
        var dosya = DosyaYolu;
        var mevcut = File.Exists(dosya) ? File.ReadAllText(dosya) : null;
        string yeni;
        try
        {
            yeni = AyarDosyasiYazici.BaglantiYaz(mevcut, "TcmbKur", mühürlü);
        }
        catch (System.Text.Json.JsonException hata)
        {
            // Bozuk dosyayı yedekle, üzerine temiz yaz — kurulum bu yüzden patlamasın.
            var yedek = $"{dosya}.bozuk-{DateTime.Now:yyyyMMdd-HHmmss}";
            // The exception only comes from non-blank content, so the file exists here. Overwrite
            // replaces a backup taken in the same second.
            File.Copy(dosya, yedek, overwrite: true);
            uyar?.Invoke("Mevcut ayar dosyası okunamadı (" + hata.Message + "); yedeği alındı: " + yedek);
            // Every other key of the unreadable file is dropped from the new file and survives
            // only in the backup.
            yeni = AyarDosyasiYazici.BaglantiYaz(null, "TcmbKur", mühürlü);
        }
        // Atomik yaz: aynı dizinde geçici dosya + taşıma.
        var gecici = dosya + ".yeni";
        // The temp file sits in the same directory, so the move replaces the file in one step
        // instead of rewriting it in place. A leftover ".yeni" is overwritten on the next run.
        File.WriteAllText(gecici, yeni);
        File.Move(gecici, dosya, overwrite: true);
        return dosya;
    }
}

/// <summary>
/// JSON ayar dosyasına bağlantı dizesini yazan yardımcı; değişiklik yalnız yazdığımız
/// isim/değerle sınırlı kalır.
/// </summary>
public static class AyarDosyasiYazici
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII letters and characters such as '+' and '&amp;' literal, so
    /// the file stays readable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Yazim = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// <c>{"ConnectionStrings": {"ad": "değer"}}</c> biçiminde bir JSON döndürür; dosyadaki
    /// diğer anahtarlar korunur (yorumlar atlanır, sondaki virgüller kabul edilir), yalnız
    /// "ad" değeri değiştirilir. <paramref name="mevcutJson"/> null/boşsa yeni bir nesne üretir.
    /// </summary>
    /// <exception cref="System.Text.Json.JsonException">
    /// <paramref name="mevcutJson"/> geçerli bir JSON nesnesi değilse — çağıran dosyayı
    /// yedekleyip yenisiyle değiştirmeli.
    /// </exception>
    public static string BaglantiYaz(string? mevcutJson, string ad, string baglantiDizesi)
    {
        // Comments are accepted on read but are not written back. A root that is not an object,
        // including the literal null, throws JsonException so the caller takes the backup path.
        System.Text.Json.Nodes.JsonObject kok = !string.IsNullOrWhiteSpace(mevcutJson)
            ? (System.Text.Json.Nodes.JsonNode.Parse(mevcutJson,
                documentOptions: new System.Text.Json.JsonDocumentOptions
                {
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                })
                   as System.Text.Json.Nodes.JsonObject
               ?? throw new System.Text.Json.JsonException("Kök bir JSON nesnesi değil."))
            : new System.Text.Json.Nodes.JsonObject();

        // A missing or non-object ConnectionStrings value is replaced by an empty object, and the
        // old value is lost.
        if (kok["ConnectionStrings"] is not System.Text.Json.Nodes.JsonObject baglantilar)
        {
            baglantilar = new System.Text.Json.Nodes.JsonObject();
            kok["ConnectionStrings"] = baglantilar;
        }
        baglantilar[ad] = baglantiDizesi;

        return kok.ToJsonString(Yazim);
    }
}
