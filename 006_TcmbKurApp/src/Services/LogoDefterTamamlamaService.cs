using Microsoft.Extensions.Logging;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services;

/// <summary>
/// Denetim izi → Logo geçmiş: önizleme (salt okuma, Logo'ya dokunmaz) + uygulama
/// (<see cref="ILogoExchangeWriter"/> üzerinden <c>DefterTamamlaAsync</c>). Adaylar
/// <c>LogoDefterYazim</c> ile işlere dönüştürülür.
/// </summary>
public sealed class LogoDefterTamamlamaService
{
    private readonly KurArsivRepository _arsiv;
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly LogoWriterFactory _writerFactory;
    private readonly LogoTabloIdOgrenmeService _ogrenme;
    private readonly ILogger<LogoDefterTamamlamaService> _log;

    public LogoDefterTamamlamaService(
        KurArsivRepository arsiv,
        IKurAyarSaglayici ayarlar,
        LogoWriterFactory writerFactory,
        LogoTabloIdOgrenmeService ogrenme,
        ILogger<LogoDefterTamamlamaService> log)
    {
        _arsiv = arsiv;
        _ayarlar = ayarlar;
        _writerFactory = writerFactory;
        _ogrenme = ogrenme;
        _log = log;
    }

    /// <summary>
    /// Salt okuma önizlemesi: aday sayısı ve geçmişe işlenecek işler. Logo'ya yazmaz.
    /// </summary>
    public (LogoDefterOnizlemesi Onizleme, IReadOnlyList<LogoDefterIsi> Bekleyenler) Onizle()
    {
        var ayarlar = _ayarlar.Oku();
        var adaylar = _arsiv.DefterAdaylari();
        // Jobs are worked out against today's local date, so the same candidates can give
        // different jobs on another day. Learned TABLEIDs count only while learning is on.
        var isler = LogoDefterYazim.GecmiseIsler(adaylar, DateOnly.FromDateTime(DateTime.Today),
            _ogrenme.Harita());
        // The candidate count and the job count are shown side by side, so the gap shows how many
        // candidates produced no job.
        var onizleme = LogoDefterYazim.Onizle(adaylar.Count, isler.Count, ayarlar.LogoKullaniciNo);
        return (onizleme, isler);
    }

    /// <summary>
    /// Verilen işleri Logo'ya geçmiş olarak yazar; iş yoksa boş sonuç döner.
    /// </summary>
    /// <exception cref="InvalidOperationException">Logo bağlantı ayarları geçersiz.</exception>
    public async Task<LogoDefterSonucu> UygulaAsync(
        IReadOnlyList<LogoDefterIsi> isler, CancellationToken ct = default)
    {
        // An empty list returns before settings are read, so a broken connection setting raises no
        // error when there is nothing to write.
        if (isler.Count == 0)
        {
            return LogoDefterSonucu.Bos;
        }

        var ayarlar = _ayarlar.Oku();
        // An invalid connection setting is reported with its settings message before any
        // connection is attempted.
        if (ayarlar.LogoConnHatasi is { } hata)
        {
            throw new InvalidOperationException(hata);
        }

        var writer = _writerFactory(ayarlar.LogoConnectionString);
        // The given list is written as passed, without re-reading candidates, so it is exactly
        // what the preview returned.
        var sonuc = await writer.DefterTamamlaAsync(isler, ayarlar.LogoKullaniciNo, ct);
        _log.LogInformation(
            "Denetim izi geçmişe işlendi: {Yazilan} yazıldı, {Atlanan} atlandı (aday {Aday}).",
            sonuc.Yazilan, sonuc.Atlanan, isler.Count);
        return sonuc;
    }
}
