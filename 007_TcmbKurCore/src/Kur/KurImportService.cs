using Erp.Tcmb;
using Microsoft.Extensions.Logging;
using TcmbKur.Core.Lisans;
using TcmbKur.Core.Logo;

namespace TcmbKur.Core.Kur;

/// <summary>
/// TCMB kurlarının içeri aktarımı: lisans, bülten, arşiv, Logo yazımı ve e-posta. Aynı anda tek
/// çalışma yürür; sürerken gelen ikinci istek reddedilir.
/// </summary>
public sealed class KurImportService
{
    /// <summary>Kur aktarımının lisans modülü.</summary>
    public const string ModulKodu = "TCMBKUR.LOGO.001";

    private readonly ITcmbClient _tcmb;
    private readonly IKurArsiv _arsiv;
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly LogoWriterFactory _logo;
    private readonly IKurMailci _mailci;
    private readonly ILicenseGate _lisans;
    private readonly TimeProvider _saat;
    private readonly ILogger<KurImportService> _log;
    private int _calisiyor;

    public KurImportService(ITcmbClient tcmb, IKurArsiv arsiv, IKurAyarSaglayici ayarlar, LogoWriterFactory logo,
        IKurMailci mailci, ILicenseGate lisans, TimeProvider saat, ILogger<KurImportService> log)
    {
        _tcmb = tcmb;
        _arsiv = arsiv;
        _ayarlar = ayarlar;
        _logo = logo;
        _mailci = mailci;
        _lisans = lisans;
        _saat = saat;
        _log = log;
    }

    public bool Calisiyor => Volatile.Read(ref _calisiyor) == 1;

    private DateTime Simdi => _saat.GetLocalNow().DateTime;

    public async Task<KurCalismaSonucu> CalistirAsync(KurCalismaIstegi istek, CancellationToken ct = default)
    {
        Kilitle();
        try
        {
            return await TekAsync(istek, ct);
        }
        finally
        {
            Birak();
        }
    }

    /// <summary>Başlangıçtan bitişe her gün için bir çalışma (tek kilit altında).</summary>
    public Task<IReadOnlyList<KurCalismaSonucu>> AralikCalistirAsync(DateOnly bas, DateOnly bit,
        string? kullanici, CancellationToken ct = default) =>
        GunlerAsync(bas, bit, KurCalismaTetik.Aralik, kullanici, ct);

    /// <summary>Elle çekim: <see cref="ElleHedefAraligi"/>'ndaki her hedef gün için bir çalışma.</summary>
    public async Task<IReadOnlyList<KurCalismaSonucu>> ElleCalistirAsync(string? kullanici, CancellationToken ct = default)
    {
        var (bas, bit) = ElleHedefAraligi();
        return await GunlerAsync(bas, bit, KurCalismaTetik.Elle, kullanici, ct);
    }

    private async Task<IReadOnlyList<KurCalismaSonucu>> GunlerAsync(DateOnly bas, DateOnly bit, KurCalismaTetik tetik,
        string? kullanici, CancellationToken ct)
    {
        Kilitle();
        try
        {
            var sonuclar = new List<KurCalismaSonucu>();
            for (var g = bas; g <= bit; g = g.AddDays(1))
                sonuclar.Add(await TekAsync(new KurCalismaIstegi(g, tetik, kullanici), ct));
            return sonuclar;
        }
        finally
        {
            Birak();
        }
    }

    /// <summary>
    /// Elle çekimin hedef günleri: ayarlardaki hedef günden, yayımlanmış bültenlerin karşılayabildiği
    /// en geç hedefe kadar (ör. Cuma 15:30 sonrası Pazartesi'ye dek).
    /// </summary>
    public (DateOnly, DateOnly) ElleHedefAraligi()
    {
        var a = _ayarlar.Oku();
        var simdi = Simdi;
        var bas = a.HedefGun(simdi);
        var enGec = BultenTakvimi.EnGecHedef(simdi, a.BultenAyniGun);
        return (bas, enGec > bas ? enGec : bas);
    }

    private void Kilitle()
    {
        if (Interlocked.CompareExchange(ref _calisiyor, 1, 0) != 0)
            throw new InvalidOperationException("Bir kur çalışması zaten sürüyor; bitmesini bekleyin.");
    }

    private void Birak() => Volatile.Write(ref _calisiyor, 0);

    /// <summary>Tek hedef gün: çalışma kaydı, önce lisans denetimi, sonra <see cref="LisansliAsync"/>.</summary>
    private async Task<KurCalismaSonucu> TekAsync(KurCalismaIstegi istek, CancellationToken ct)
    {
        var a = _ayarlar.Oku();
        var id = _arsiv.CalismaBaslat(istek);
        try
        {
            await _lisans.RequireAsync(ModulKodu, ct);
        }
        catch (LicenseException ex)
        {
            _log.LogWarning("Kur çalışması lisans nedeniyle yapılmadı ({Hedef:dd.MM.yyyy}): {Neden}",
                istek.HedefTarih, ex.Message);
            return await BitirAsync(id, istek, Hatali($"Lisans: {ex.Message}", KurTaniTuru.Lisans), null, [], ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return await BitirAsync(id, istek, Hatali($"Lisans denetlenemedi: {ex.Message}", KurTaniTuru.Lisans),
                null, [], ct);
        }
        catch (OperationCanceledException)
        {
            // Kapanışta çalışma "sürüyor" kalmasın (LisansliAsync'teki gibi).
            _arsiv.CalismaBitir(id, Hatali("Çalışma iptal edildi.", KurTaniTuru.Kusur));
            throw;
        }
        return await LisansliAsync(id, istek, a, ct);
    }

    /// <summary>
    /// Lisans denetiminden sonrası: hedef günün bülteni, arşiv, Logo yazımı, çalışmanın bitişi ve e-posta.
    /// </summary>
    internal async Task<KurCalismaSonucu> LisansliAsync(Guid id, KurCalismaIstegi istek, KurAyarlari a,
        CancellationToken ct)
    {
        var hedef = istek.HedefTarih;
        TcmbBulletin? bulten = null;
        try
        {
            var hazirlik = KurHazirlik.Degerlendir(a);
            if (!hazirlik.Hazir)
                return await BitirAsync(id, istek, Hatali(hazirlik.Neden, KurTaniTuru.Yapilandirma), null, [], ct);

            TcmbFetchResult? cekilen;
            try
            {
                // Arayüz aramaya hedeften bir gün önce başlar; aynı gün bülteni için bir gün ileriden sorulur.
                cekilen = await _tcmb.FetchForTargetAsync(a.BultenAyniGun ? hedef.AddDays(1) : hedef,
                    a.LookbackDays, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                return await BitirAsync(id, istek,
                    Hatali($"TCMB sitesine erişilemedi: {ex.Message}", KurTaniTuru.Erisilemedi), null, [], ct);
            }
            if (cekilen is null)
                return await BitirAsync(id, istek, Hatali(
                    $"{hedef:dd.MM.yyyy} için son {Math.Clamp(a.LookbackDays, 1, 60)} günde TCMB bülteni bulunamadı.",
                    KurTaniTuru.BultenYok), null, [], ct);

            _arsiv.BultenKaydet(cekilen);
            bulten = cekilen.Bulten;

            var uyarilar = new List<Uyari>();
            var deger = BultenTakvimi.Degerlendir(hedef, bulten.Tarih, Simdi, a.BultenAyniGun);
            if (deger.Engelle && a.ErkenCekimEngelle)
                return await BitirAsync(id, istek, Hatali(deger.Uyari!, KurTaniTuru.BultenYok, bulten, cekilen.Url),
                    null, [], ct);
            if (deger.Uyari is { } u)
                uyarilar.Add(new Uyari(u));

            var kurlar = bulten.Kurlar
                .Where(k => a.KodSecili(k.Kod))
                .Select(k => a.BirimeBol ? k.BirimeBol() : k)
                .ToList();
            var olmayan = a.Kodlar
                .Where(k => !bulten.Kurlar.Any(r => r.Kod.Equals(k, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (olmayan.Count > 0)
                uyarilar.Add(new Uyari($"Bültende bulunmayan kodlar: {string.Join(", ", olmayan)}"));

            var satirlar = kurlar.Select(k => new LogoKurSatiri(k.Kod,
                Deger(k, a.Eslestirme.Kaynak(1)), Deger(k, a.Eslestirme.Kaynak(2)),
                Deger(k, a.Eslestirme.Kaynak(3)), Deger(k, a.Eslestirme.Kaynak(4)))).ToList();
            var yazim = await _logo(a.LogoConnectionString).YazAsync(new LogoYazimIstegi(hedef, satirlar,
                a.FirmaNolari, a.Onayli, a.Guncelle, a.DailyYaz, a.LogoKullaniciNo), ct);
            _arsiv.YazimKaydet(id, yazim.Kayitlar);
            uyarilar.AddRange(yazim.Uyarilar);

            var ozet = new KurCalismaOzet(bulten.Tarih, bulten.BultenNo, cekilen.Url, kurlar.Count,
                yazim.FirmaSayisi, yazim.Eklenen, yazim.Guncellenen, yazim.Atlanan, uyarilar, null, null,
                yazim.Tamamlanan);
            return await BitirAsync(id, istek, ozet, bulten, kurlar, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Kapanışta yarım kalan çalışma "sürüyor" kalmasın.
            try { _arsiv.CalismaBitir(id, Hatali("Çalışma iptal edildi.", KurTaniTuru.Kusur, bulten)); }
            catch (Exception ex) { _log.LogDebug(ex, "İptal edilen çalışma kapatılamadı"); }
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Kur çalışması hata verdi ({Hedef:dd.MM.yyyy})", hedef);
            return await BitirAsync(id, istek, Hatali(ex.Message, KurTaniTuru.Kusur, bulten), bulten, [], ct);
        }
    }

    private static KurCalismaOzet Hatali(string hata, KurTaniTuru tani, TcmbBulletin? bulten = null,
        string? url = null) =>
        new(bulten?.Tarih, bulten?.BultenNo, url, 0, 0, 0, 0, 0, [], hata, tani, 0);

    private static double Deger(TcmbRate k, KurKaynak kaynak) => (double)(kaynak switch
    {
        KurKaynak.DovizAlis => k.DovizAlis,
        KurKaynak.DovizSatis => k.DovizSatis,
        KurKaynak.EfektifAlis => k.EfektifAlis,
        _ => k.EfektifSatis,
    });

    /// <summary>Çalışmayı özetiyle kapatır, sonra e-postayı gönderir ve durumunu çalışmaya yazar.</summary>
    private async Task<KurCalismaSonucu> BitirAsync(Guid id, KurCalismaIstegi istek, KurCalismaOzet ozet,
        TcmbBulletin? bulten, IReadOnlyList<TcmbRate> kurlar, CancellationToken ct)
    {
        _arsiv.CalismaBitir(id, ozet);
        var sonuc = new KurCalismaSonucu(id, istek, ozet, bulten, kurlar, "Kapalı", null);
        if (ozet.Hata is null)
            _log.LogInformation("Kur çalışması tamam: {Hedef:dd.MM.yyyy}, bülten {Bulten}, {Eklenen} eklendi, {Guncellenen} güncellendi",
                istek.HedefTarih, ozet.BultenNo, ozet.Eklenen, ozet.Guncellenen);
        else
            _log.LogInformation("Kur çalışması bitti ({Tani}): {Hedef:dd.MM.yyyy} — {Hata}",
                ozet.Tani, istek.HedefTarih, ozet.Hata);

        string durum;
        string? hata;
        try
        {
            (durum, hata) = await _mailci.GonderAsync(sonuc, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            (durum, hata) = ("Hata", ex.Message);
        }
        try
        {
            _arsiv.MailDurumu(id, durum, hata);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "E-posta durumu çalışmaya yazılamadı");
        }
        return sonuc with { Durum = durum, Hata = hata };
    }
}
