/*
 * Reverses the Logo writes of one archived exchange-rate run. It loads the run and its performed
 * writes from the archive, reads the current settings to build a writer, and asks that writer to
 * undo them. It then marks the run as rolled back with a summary and logs a warning. Every
 * precondition failure throws InvalidOperationException before the writer is created.
 */
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services
{
    /// <summary>Bir kur çalışmasının Logo'ya yazdığı kurları geri alır (<c>ILogoExchangeWriter.GeriAlAsync</c>) ve çalışmayı geri alındı olarak işaretler.</summary>
    public sealed class KurGeriAlmaService(
        KurArsivRepository arsiv,
        IKurAyarSaglayici ayarlar,
        LogoWriterFactory writerFactory,
        Microsoft.Extensions.Logging.ILogger<KurGeriAlmaService> log)
    {
        public async Task<LogoGeriAlmaSonucu> GeriAlAsync(Guid calismaId, string kullanici, CancellationToken ct = default)
        {
            // An unknown id and a run already marked as rolled back are both refused here.
            var calisma = arsiv.CalismaGetir(calismaId)
                          ?? throw new InvalidOperationException("Çalışma bulunamadı.");
            if (calisma.GeriAlindi)
                throw new InvalidOperationException("Bu çalışma zaten geri alınmış.");

            // Only writes that were actually performed are fetched, so a run with none is refused
            // rather than marked rolled back.
            var yazimlar = arsiv.YazimlariGetir(calismaId, yalnizYapilanlar: true);
            if (yazimlar.Count == 0)
                throw new InvalidOperationException("Bu çalışmada geri alınacak Logo yazımı yok.");

            var ayar = ayarlar.Oku();
            if (ayar.LogoConnHatasi is { } hata)
                throw new InvalidOperationException(hata);

            // The writer is built on each call from the connection string just read, not from a
            // cached one.
            var writer = writerFactory(ayar.LogoConnectionString);
            var sonuc = await writer.GeriAlAsync(yazimlar, ayar.LogoKullaniciNo, ct);

            // The summary is stored with the mark and logged with newlines turned into spaces. For
            // example, 3 reversed, 1 skipped and no warnings gives "Geri alınan 3, atlanan 1.".
            string? ozet = $"Geri alınan {sonuc.GeriAlinan}, atlanan {sonuc.Atlanan}."
                + (sonuc.Uyarilar.Count == 0 ? "" : "\n" + string.Join("\n", sonuc.Uyarilar));
            arsiv.GeriAlindiIsaretle(calismaId, kullanici, ozet);
            log.LogWarning("Kur çalışması geri alındı: {Id} · {Not} · kullanıcı {U}",
                calismaId, ozet.Replace('\n', ' '), kullanici);
            return sonuc;
        }
    }
}
