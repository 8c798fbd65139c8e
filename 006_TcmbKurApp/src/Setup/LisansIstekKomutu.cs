/*
 * Writes an offline device-information file for licensing when the first argument is
 * "lisans-istek" in any letter case. The optional second argument sets the target folder. Output
 * goes to the console and the exit code.
 */
using Erp.Licensing.Client;
using ErpLic.Core.Api;

namespace TcmbKur.App.Setup;

/// <summary>
/// `TcmbKur.App lisans-istek [klasor]` — cevrimdisi lisans icin cihaz bilgi dosyasini uretir
/// (urun, makine adi, parmak izi). Cikti: verilen klasor, yoksa exe klasoru.
/// </summary>
public static class LisansIstekKomutu
{
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && string.Equals(args[0], "lisans-istek", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dosyayi yazar; cikis kodu: 0 basarili, 2 yazilamadi.</summary>
    public static int Run(string[] args, ErpLicensingOptions secenekler)
    {
        ArgumentNullException.ThrowIfNull(args);

        // A missing or blank second argument falls back to the executable's folder.
        var klasor = args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])
            ? args[1]
            : AppContext.BaseDirectory;

        // The request is built outside the try, so failures while building it are not turned into
        // exit code 2.
        var istek = CevrimdisiIstekUretici.Olustur(secenekler);
        var yol = Path.Combine(klasor, CevrimdisiIstekUretici.DosyaAdi(istek));

        try
        {
            // Creates the target folder, including parents, and does nothing if it already exists.
            Directory.CreateDirectory(klasor);
            File.WriteAllBytes(yol, CevrimdisiIstekUretici.Baytlar(istek));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Cihaz bilgi dosyası yazılamadı (" + yol + "): " + ex.Message);
            // Only IO and access errors map to 2; other exceptions propagate to the caller.
            return 2;
        }

        Console.WriteLine("Cihaz bilgi dosyası oluşturuldu: " + yol);
        Console.WriteLine($"Ürün: {istek.Urun}  Makine: {istek.Makine}  Parmak izi: {istek.ParmakIzi}");
        Console.WriteLine("Bu dosyayı lisans.uretici.example → Yönetim → Çevrimdışı lisans üret sayfasına yükleyin.");
        return 0;
    }
}
