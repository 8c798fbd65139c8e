/*
 * Turns the raw configured connection string into a Sonuc, which holds either the normalized
 * string with the note Hazır or null with a reason. The method rejects empty input and then
 * normalizes it through TcmbKurRegistration. It parses the result with SqlConnectionStringBuilder
 * and requires both a server and a database name. Any exception becomes a not-ready result, so Coz
 * does not throw.
 */
using Microsoft.Data.SqlClient;
using TcmbKur.App.DependencyInjection;

namespace TcmbKur.App.Setup;

/// <summary>
/// <c>appsettings.json</c> içindeki bağlantı dizesini okuyup kurulumun başlangıç durumunu çıkarır.
/// </summary>
/// <remarks>
/// Dize önce <see cref="TcmbKurRegistration.NormalizeConnectionString"/> ile çözülür; ardından
/// sunucu ve veritabanı adı denetlenir.
/// </remarks>
public static class KurulumDurumu
{
    public sealed record Sonuc(string? BaglantiDizesi, string Not)
    {
        /// <summary>Bağlantı dizesi çözüldüyse kurulum hazırdır.</summary>
        public bool Hazir => !string.IsNullOrWhiteSpace(BaglantiDizesi);
    }

    public static Sonuc Coz(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham))
            return new Sonuc(null, "ConnectionStrings:TcmbKur yapılandırılmamış.");

        try
        {
            var cs = TcmbKurRegistration.NormalizeConnectionString(ham);
            // Normalization can still yield an empty string, which counts as not ready.
            if (string.IsNullOrWhiteSpace(cs))
                return new Sonuc(null, "Bağlantı dizesi boş çözüldü.");

            // Text that is not in key=value form makes the builder throw ArgumentException, which
            // is handled below.
            var b = new SqlConnectionStringBuilder(cs);
            if (string.IsNullOrWhiteSpace(b.DataSource))
                return new Sonuc(null, "Bağlantı dizesinde SQL sunucusu yok.");
            if (string.IsNullOrWhiteSpace(b.InitialCatalog))
                return new Sonuc(null, "Bağlantı dizesinde veritabanı adı yok.");

            return new Sonuc(cs, "Hazır.");
        }
        catch (ArgumentException hata)
        {
            return new Sonuc(null, "Bağlantı dizesi geçersiz (anahtar=değer biçiminde değil): " + hata.Message);
        }
        catch (System.Security.Cryptography.CryptographicException hata)
        {
            // Şifreli alan mevcut anahtarlarla çözülemiyor.
            return new Sonuc(null, "Bağlantı dizesi çözülemedi (anahtar halkası değişmiş olabilir): " + hata.Message);
        }
        catch (Exception hata)
        {
            // Every remaining exception type also ends as a not-ready result with its message, so
            // callers always get a reason.
            return new Sonuc(null, "Bağlantı dizesi okunamadı: " + hata.Message);
        }
    }
}
