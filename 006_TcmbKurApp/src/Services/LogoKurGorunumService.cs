/*
 * Reads Logo's daily exchange-rate tables over an optional date range and compares them with the
 * archived bulletin rates, returning the tables, the compared rows, a summary, warnings and the
 * common-table decision. YukleAsync checks the connection setting, picks tables from the scope,
 * reads the Logo records and dictionary, reads the archive, then compares, trims to the window and
 * summarises. FirmalarAsync runs the same connection check and only lists tables. Neither method
 * writes to Logo or to the archive.
 */
using Erp.Tcmb;
using Microsoft.Extensions.Logging;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services;

/// <summary>
/// Logo günlük kur tabloları (firma 0 + seçili firmalar) ve arşivle karşılaştırması.
/// Yalnız okur; karşılaştırma mantığı Core'dadır (<c>LogoKurKiyas</c>, <c>ILogoKurOkuyucu</c>).
/// </summary>
public sealed class LogoKurGorunumService
{
    /// <summary>
    /// Row limit handed to OkuAsync when Logo records are read.
    /// </summary>
    public const int EnFazlaSatir = 50_000;

    private readonly KurArsivRepository _arsiv;
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly LogoOkuyucuFactory _okuyucuFactory;
    private readonly ILogger<LogoKurGorunumService> _log;

    public LogoKurGorunumService(
        KurArsivRepository arsiv,
        IKurAyarSaglayici ayarlar,
        LogoOkuyucuFactory okuyucuFactory,
        ILogger<LogoKurGorunumService> log)
    {
        _arsiv = arsiv;
        _ayarlar = ayarlar;
        _okuyucuFactory = okuyucuFactory;
        _log = log;
    }

    /// <summary>
    /// Bağlantı ayarı geçersizse <see cref="InvalidOperationException"/> (açıklama iletide).
    /// </summary>
    public async Task<LogoKurGorunum> YukleAsync(
        DateOnly? bas, DateOnly? bit, LogoKurKapsam kapsam, CancellationToken ct = default)
    {
        var ayarlar = _ayarlar.Oku();
        // The connection error is checked before the reader factory is called, so an invalid
        // connection string never reaches it.
        if (ayarlar.LogoConnHatasi is { } hata)
        {
            throw new InvalidOperationException(hata);
        }

        var okuyucu = _okuyucuFactory(ayarlar.LogoConnectionString);
        var uyarilar = new List<string>();

        // Yalnız ortak seçiliyse yalnız firma 0 tablosu okunur, firma seçimi yok sayılır;
        // tüm firmalar seçiliyse bilinen tüm tablolar, aksi halde seçili firmalar. Tablosu
        // bulunmayan istenen firmalar için uyarı eklenir.
        var kaynaklar = await okuyucu.KurKaynaklariAsync(ct);
        // Explicit scope firms win, otherwise the configured FirmaNolari are used; for example, an
        // empty scope list with settings [1, 2] gives [1, 2].
        var istenen = kapsam.YalnizOrtak
            ? Array.Empty<int>()
            : kapsam.Firmalar.Count > 0 ? kapsam.Firmalar : ayarlar.FirmaNolari;
        var ortak = OrtakKurBayragi.Karar(kapsam.OrtakSecim, kaynaklar, istenen, kapsam.TumFirmalar);
        var mevcut = await okuyucu.TablolariListeleAsync(ortak.Dahil, ct);
        var tablolar = kapsam.YalnizOrtak
            ? mevcut.Where(t => t.FirmNr == 0).ToList()
            : !kapsam.TumFirmalar
                ? mevcut.Where(t => t.FirmNr == 0 || istenen.Contains(t.FirmNr)).ToList()
                : mevcut;

        // Checked against mevcut, not the filtered tablolar, so a requested firm 5 with no table
        // yields one "Firma 005" warning.
        foreach (var nr in istenen.Where(nr => mevcut.All(t => t.FirmNr != nr)))
        {
            uyarilar.Add($"Firma {nr:000}: {LogoExchangeWriter.FirmaTablosu(nr)} tablosu yok; kontrol dışı.");
        }

        if (tablolar.Count == 0)
        {
            uyarilar.Add(kapsam.YalnizOrtak
                ? "L_DAILYEXCHANGES tablosu okunamadı; genel tablo gösterilemiyor."
                : "Kontrol edilecek tablo yok (firma seçimi ya da Logo bağlantısı).");
        }

        var sozluk = await okuyucu.SozlukOkuAsync(ct);
        // With no tables the Logo read is skipped and an empty record list is compared, but the
        // dictionary is still read above.
        var kayitlar = tablolar.Count == 0
            ? Array.Empty<LogoKurKaydi>()
            : await okuyucu.OkuAsync(tablolar, bas, bit, sozluk, EnFazlaSatir, ct);

        // Arşiv, bülten gününe göre kaydırılmış başlangıçtan okunur; karşılaştırma sonucu
        // istenen tarih penceresine kırpılır.
        var arsiv = _arsiv.SatirlariListele(
            LogoKurKiyas.ArsivBasi(bas, ayarlar.BultenAyniGun), bit, 20_000);
        // Kiyasla sees every archive row read (capped at 20,000) and Pencerele then drops rows
        // outside bas..bit.
        var satirlar = LogoKurKiyas.Pencerele(
            LogoKurKiyas.Kiyasla(tablolar, arsiv, kayitlar, ayarlar, sozluk), bas, bit);
        var ozet = LogoKurKiyas.Ozetle(satirlar);

        _log.LogInformation(
            "Logo kur kontrolü: {Tablo} tablo · arşiv {Arsiv} · Logo {Logo} → sorunlu {Sorunlu}/{Toplam} · ortak {Ortak} ({Kaynak}/{Sutun})",
            tablolar.Count, arsiv.Count, kayitlar.Count, ozet.Sorunlu, ozet.Toplam,
            ortak.Dahil, ortak.Kaynak, ortak.Sutun ?? "-");
        return new LogoKurGorunum(tablolar, satirlar, ozet, uyarilar, ortak, ayarlar.Eslestirme);
    }

    public async Task<IReadOnlyList<LogoKurTablosu>> FirmalarAsync(CancellationToken ct = default)
    {
        var ayarlar = _ayarlar.Oku();
        if (ayarlar.LogoConnHatasi is { } hata)
        {
            throw new InvalidOperationException(hata);
        }

        var okuyucu = _okuyucuFactory(ayarlar.LogoConnectionString);
        // Passes false where YukleAsync passes ortak.Dahil, and applies no firm filtering.
        return await okuyucu.TablolariListeleAsync(false, ct);
    }
}
