/*
 * Tests a SQL Server connection without changing any table: it opens the connection, reads the
 * server version and counts rows in dbo.L_CAPIFIRM with NR > 0 to judge whether the database looks
 * like a Logo database. CalistirAsync turns both outcomes into a BaglantiTestSonucu record and
 * logs each one through KurulumGunlugu.Adim with the elapsed milliseconds. On failure the
 * exception text is passed to Oneri, which maps known SQL error phrases to plain-language
 * guidance. KisaSurum shortens the @@VERSION text for display and logging.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Data.SqlClient;
using TcmbKur.Core.Data;

namespace TcmbKur.App.Setup;

/// <summary>Kurulumun bağlantı adımı sonucu.</summary>
public sealed record BaglantiTestSonucu(
    bool Ok,
    string Sunucu,
    string Veritabani,
    string Kimlik,
    string Mesaj,
    string? Oneri,
    string? SqlSurum,
    bool LogoMu,
    int FirmaSayisi,
    int SureMs);

/// <summary>
/// Tabloları değiştirmeden yapılan bağlantı ve doğrulama testi.
/// </summary>
public static class BaglantiTesti
{
    /// <summary>
    /// Any exception raised inside the try block, including a cancellation through ct, comes back
    /// as a result with Ok false rather than being thrown.
    /// </summary>
    public static async Task<BaglantiTestSonucu> CalistirAsync(
        string sunucu, string veritabani, string? kullanici, string? parola,
        CancellationToken ct)
    {
        // A display label only, used in messages and logs; a null, empty or whitespace user name
        // is shown as the Windows identity.
        var kimlik = string.IsNullOrWhiteSpace(kullanici)
            ? "Windows kimliği (servis hesabı)" : "SQL kullanıcısı: " + kullanici;
        var baglanti = SqlBaglanti.Olustur(sunucu, veritabani, kullanici, parola, 10);
        var kronometre = Stopwatch.StartNew();
        KurulumGunlugu.Bilgi("bağlantı testi başladı: {Sunucu} / {Veritabani} — {Kimlik}",
            sunucu, veritabani, kimlik);

        try
        {
            await using var con = new SqlConnection(baglanti);
            await con.OpenAsync(ct);

            string surum;
            await using (var cmd = new SqlCommand("SELECT @@VERSION", con) { CommandTimeout = 10 })
                surum = KisaSurum((await cmd.ExecuteScalarAsync(ct))?.ToString() ?? "");

            // -1 marks a database without the L_CAPIFIRM table. The query itself returns -1 in
            // that case, and a null scalar also falls back to -1.
            int firma = -1;
            await using (var cmd = new SqlCommand(
                "IF OBJECT_ID('dbo.L_CAPIFIRM') IS NULL SELECT -1 ELSE SELECT COUNT(*) FROM dbo.L_CAPIFIRM WHERE NR > 0", con) { CommandTimeout = 10 })
                firma = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? -1, CultureInfo.InvariantCulture);

            kronometre.Stop();
            // A count of 0 still counts as a Logo database; only the missing table (-1) makes
            // logoMu false.
            var logoMu = firma >= 0;
            var mesaj = logoMu
                ? $"Bağlantı başarılı — {veritabani} açıldı ({firma} firma)."
                : $"Bağlantı başarılı ama {veritabani} bir Logo veritabanına benzemiyor (L_CAPIFIRM tablosu yok).";
            var oneri = logoMu ? null
                : "Kuruluma devam edebilirsiniz, ancak kur tabloları bu veritabanına yazılacak. Emin değilseniz listeden bir Logo veritabanı seçin.";

            // Math.Max keeps -1 out of the record, so a database without the table gives
            // FirmaSayisi 0 with LogoMu false.
            var sonuc = new BaglantiTestSonucu(true, sunucu, veritabani, kimlik, mesaj, oneri,
                surum, logoMu, Math.Max(firma, 0), (int)kronometre.ElapsedMilliseconds);
            KurulumGunlugu.Adim("Bağlantı testi", true,
                $"{sunucu} / {veritabani} — {kimlik} — {kronometre.ElapsedMilliseconds} ms — {surum} — {mesaj}");
            return sonuc;
        }
        catch (Exception hata)
        {
            kronometre.Stop();
            var oneri = Oneri(hata.Message);
            KurulumGunlugu.Adim("Bağlantı testi", false,
                $"{sunucu} / {veritabani} — {kimlik} — {kronometre.ElapsedMilliseconds} ms — {hata.Message} || öneri: {oneri}");
            return new BaglantiTestSonucu(false, sunucu, veritabani, kimlik, hata.Message, oneri,
                null, false, 0, (int)kronometre.ElapsedMilliseconds);
        }
    }

    /// <summary>Hatayı tanıyıp DÜŞÜK TEKNOLOJİLİ kişinin anladığı yönlendirmeye çevirir.</summary>
    public static string Oneri(string hata)
    {
        // A null message becomes empty, matches no phrase and gets the generic advice at the end.
        var h = hata ?? "";
        // The checks run top to bottom and the first match wins. A message containing both "Login
        // failed" and "Timeout" therefore gets the login advice.
        if (h.Contains("Login failed", StringComparison.OrdinalIgnoreCase))
            return "Sunucu kimliği reddetti. “Listede yok / başka bir sunucu” bölümünü açıp “SQL Server kullanıcısı” seçin, kullanıcı adı ve parolayı girin (ör. sa).";
        if (h.Contains("error: 40", StringComparison.OrdinalIgnoreCase) ||
            h.Contains("network-related", StringComparison.OrdinalIgnoreCase) ||
            h.Contains("error: 26", StringComparison.OrdinalIgnoreCase))
            return "Sunucuya ulaşılamadı. Sunucu/örnek adını denetleyin (ör. .\\SQLEXPRESS ya da 10.0.0.1), SQL Server servisinin çalıştığından ve TCP/IP + 1433 portunun açık olduğundan emin olun.";
        if (h.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase))
            return "Sunucuya bağlanıldı ama bu veritabanı açılamadı: ad yanlış olabilir ya da kullanılan hesabın o veritabanına erişim yetkisi yoktur. Listeden seçmeyi deneyin.";
        if (h.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            return "Sunucu süresinde yanıt vermedi. Güvenlik duvarını ve sunucunun yükünü denetleyin; uzak sunucuda IP adresi + port yazmayı deneyin.";
        if (h.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
            h.Contains("SSL", StringComparison.OrdinalIgnoreCase))
            return "Şifreleme/sertifika uyuşmazlığı. Bağlantı dizesi TrustServerCertificate ile kurulur; sunucuda zorunlu şifreleme açıksa SQL yöneticinizle görüşün.";
        if (h.Contains("initialization string", StringComparison.OrdinalIgnoreCase))
            return "Kayıtlı bağlantı dizesi bozuk. Sunucu ve veritabanı adını bu ekrandan yeniden girip kurulumu tamamlayın; dize yeniden yazılacaktır.";
        return "Sunucu, veritabanı adı ve kimlik doğrulama seçimini denetleyip yeniden deneyin.";
    }

    /// <summary>
    /// Keeps only the first non-empty line of the version text, trimmed; empty input yields an
    /// empty string.
    /// </summary>
    private static string KisaSurum(string tam)
    {
        // "Microsoft SQL Server 2022 (RTM-…)\n\tDeveloper Edition (64-bit)…" — ilk satırın kısası yeter.
        var ilk = tam.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
        // Caps the line at 120 characters; a 150-character first line keeps its first 120.
        return ilk.Length <= 120 ? ilk : ilk[..120];
    }
}
