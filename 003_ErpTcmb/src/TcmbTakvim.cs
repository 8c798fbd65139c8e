namespace Erp.Tcmb;

/// <summary>TCMB bülten durumu:
/// <c>Guncel</c> — bülten hedefi karşılıyor; <c>TatilDevri</c> — hedef öncesi hafta sonu/tatil, son bilinen
/// kur kullanılır; <c>ErkenCekim</c> — beklenen bülten henüz ilan edilmemiş.
/// </summary>
public enum BultenDurum { Guncel, TatilDevri, ErkenCekim }

/// <summary>TCMB kur bülteni değerlendirme sonucu.</summary>
/// <param name="Durum">Hedef tarihin durumu: <see cref="BultenDurum"/>.</param>
/// <param name="Hedef">Aktarılan tarih.</param>
/// <param name="Beklenen"><paramref name="Hedef"/> için beklenen bülten tarihi.</param>
/// <param name="Bulunan">Elde bulunan bültenin kendi tarihi.</param>
/// <param name="Uyari"><paramref name="Durum"/> = Guncel ise <c>null</c>; aksi halde uyarı metni.</param>
public sealed record BultenDegerlendirme(
    BultenDurum Durum,
    DateOnly Hedef,
    DateOnly Beklenen,
    DateOnly Bulunan,
    string? Uyari)
{
    /// <summary>İşlemi engelleyen durum — yalnız durum = <c>ErkenCekim</c>.</summary>
    public bool Engelle => Durum == BultenDurum.ErkenCekim;
}

/// <summary>TCMB kur bülteni takvimi: iş günü, beklenen bülten ve ilan saati kuralları.</summary>
public static class BultenTakvimi
{
    /// <summary>TCMB gösterge kurlarını iş günlerinde 15:30'da ilan eder.</summary>
    public static readonly TimeOnly IlanSaati = new(15, 30);

    /// <summary>Cumartesi/Pazar değilse iş günüdür. Resmî tatiller dikkate alınmaz.</summary>
    public static bool IsGunuMu(DateOnly d) =>
        d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;

    /// <summary>Verilen günden önceki ilk hafta içi günü.</summary>
    public static DateOnly OncekiIsGunu(DateOnly d)
    {
        // Only Saturday and Sunday are skipped, so the loop runs at most twice. A Monday input
        // gives the previous Friday.
        var g = d.AddDays(-1);
        while (!IsGunuMu(g)) g = g.AddDays(-1);
        return g;
    }

    /// <summary>Verilen günden sonraki ilk hafta içi günü.</summary>
    public static DateOnly SonrakiIsGunu(DateOnly d)
    {
        // This mirrors the previous-workday search. A Friday or Saturday input gives the following
        // Monday.
        var g = d.AddDays(1);
        while (!IsGunuMu(g)) g = g.AddDays(1);
        return g;
    }

    /// <summary>Verilen gün hafta içi değilse bir önceki hafta içi güne indirir.</summary>
    public static DateOnly IsGununeHizala(DateOnly d) => IsGunuMu(d) ? d : OncekiIsGunu(d);

    /// <summary>Hedef gün için beklenen bülten tarihi. <paramref name="ayniGun"/> <c>true</c> ise hedef
    /// iş gününe hizalanır (hafta sonuysa önceki iş günü); aksi halde hedeften önceki iş günüdür.
    /// </summary>
    public static DateOnly BeklenenBulten(DateOnly hedef, bool ayniGun = false) =>
        ayniGun ? IsGununeHizala(hedef) : OncekiIsGunu(hedef);

    /// <summary>Verilen günün bülteni <paramref name="simdi"/> itibarıyla yayımlanmış mı: geçmiş günler evet,
    /// gelecek günler hayır; bugün ise iş günü olup ilan saati geçilmişse evet.</summary>
    public static bool YayimlandiMi(DateOnly gun, DateTime simdi)
    {
        var bugun = DateOnly.FromDateTime(simdi);
        if (gun < bugun) return true;
        if (gun > bugun) return false;
        // The date part of simdi is used exactly as given, with no time zone conversion. A weekend
        // "today" is never published, whatever the time.
        return IsGunuMu(gun) && TimeOnly.FromDateTime(simdi) >= IlanSaati;
    }

    /// <summary><paramref name="ilanGunu"/>'nde ilan edilen bültenin geçerli olduğu gün: sonraki ilk iş günü.</summary>
    public static DateOnly IlanGecerliGunu(DateOnly ilanGunu) => SonrakiIsGunu(ilanGunu);

    /// <summary><paramref name="simdi"/> itibarıyla yayımlanmış en son bülten günü: bugün iş günüyse ve ilan
    /// saati geçildiyse bugün, aksi halde önceki iş günü.</summary>
    public static DateOnly SonYayimlanan(DateTime simdi)
    {
        var bugun = DateOnly.FromDateTime(simdi);
        // Examples: Wednesday 10:00 gives Tuesday, Wednesday 15:30 gives Wednesday, and Saturday
        // gives Friday.
        return IsGunuMu(bugun) && TimeOnly.FromDateTime(simdi) >= IlanSaati
            ? bugun
            : OncekiIsGunu(bugun);
    }

    /// <summary><paramref name="simdi"/> itibarıyla yayımlanmış bültenle karşılanabilecek en geç hedef tarih.</summary>
    public static DateOnly EnGecHedef(DateTime simdi, bool ayniGun = false)
    {
        var sinir = SonYayimlanan(simdi);
        // With ayniGun false, a bulletin covers the next workday. For example, Friday after 15:30
        // gives a latest target of Monday.
        return ayniGun ? sinir : SonrakiIsGunu(sinir);
    }

    /// <summary><paramref name="simdi"/> tarihinden önceki ilk iş günü.</summary>
    public static DateOnly GecerliBultenGunu(DateTime simdi) => OncekiIsGunu(DateOnly.FromDateTime(simdi));

    /// <summary>Bir sonraki bülten ilanının tarih ve saati.</summary>
    public static DateTime SonrakiIlan(DateTime simdi)
    {
        var bugun = DateOnly.FromDateTime(simdi);
        // At exactly 15:30 today's bulletin counts as released, so the next release moves to the
        // following workday.
        var gun = IsGunuMu(bugun) && TimeOnly.FromDateTime(simdi) < IlanSaati
            ? bugun
            : SonrakiIsGunu(bugun);
        return gun.ToDateTime(IlanSaati);
    }

    /// <summary>Hedef tarih için tam değerlendirme üretir.</summary>
    /// <param name="hedef">Aktarılan tarih.</param>
    /// <param name="bulunan">Bültenin ilan edildiği tarih (<c>Tarih</c> alanı).</param>
    /// <param name="simdi">Şu an; ilan saati aşıldı mı kontrolü için.</param>
    /// <param name="ayniGun">Beklenen bülten hedef günün kendisi mi — bkz. <see cref="BeklenenBulten"/>.</param>
    public static BultenDegerlendirme Degerlendir(DateOnly hedef, DateOnly bulunan, DateTime simdi, bool ayniGun = false)
    {
        // Early fetch needs both conditions: the bulletin on hand is older than expected, and the
        // expected one is not yet out. If the expected bulletin is already published but an older
        // one was supplied, the result falls through to TatilDevri.
        var beklen = BeklenenBulten(hedef, ayniGun);

        // Beklenen bülten henüz ilan edilmemiş: erken çekim.
        if (bulunan < beklen && !YayimlandiMi(beklen, simdi))
        {
            // The warning includes the 15:30 release time so the user knows when to retry.
            return new BultenDegerlendirme(BultenDurum.ErkenCekim, hedef, beklen, bulunan,
                $"Erken çekim: {hedef:dd.MM.yyyy} günü için {beklen:dd.MM.yyyy} tarihli TCMB bülteni gerekir; " +
                $"gösterge kurlar her iş günü saat {IlanSaati:HH\\:mm}'da ilan edilir ve bu bülten henüz yayımlanmamıştır. " +
                $"Elde yalnız {bulunan:dd.MM.yyyy} tarihli bülten var — {IlanSaati:HH\\:mm} sonrasında tekrar çalıştırın.");
        }

        // Bulunan bülten beklenenden eski: hedef öncesi günler hafta sonu/tatil.
        if (bulunan < beklen || bulunan < hedef.AddDays(-1))
        {
            // The second test catches gaps even when the expected bulletin matches. For a Monday
            // target with ayniGun false, the expected bulletin is Friday and Friday is found, but
            // Friday is before Sunday (target minus one), so the result is TatilDevri rather than
            // Guncel.
            return new BultenDegerlendirme(BultenDurum.TatilDevri, hedef, beklen, bulunan,
                $"{hedef:dd.MM.yyyy} öncesindeki günlerde TCMB bülteni yayımlanmamış (hafta sonu / resmî tatil); " +
                $"en son ilan edilen {bulunan:dd.MM.yyyy} tarihli bülten kullanıldı.");
        }

        // This is reached only when the bulletin found is at least the expected one and no older
        // than the day before the target.
        return new BultenDegerlendirme(BultenDurum.Guncel, hedef, beklen, bulunan, null);
    }
}
