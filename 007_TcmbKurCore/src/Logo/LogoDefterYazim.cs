using TcmbKur.Core.Data;

namespace TcmbKur.Core.Logo;

/// <summary>Bir yazım kaydının türü: yeni satır, eksik kurların doldurulması ya da güncelleme.</summary>
public static class LogoYazimSiniflandirma
{
    public static LogoYazimSinifi Sinifla(LogoYazimKaydi y)
    {
        if (y.Islem == LogoYazimIslem.Insert) return LogoYazimSinifi.Eklendi;
        // Every changed column was empty (0) before: the write only filled gaps.
        static bool Dolgu(double? once, double simdi) => once is not { } o || o == simdi || o == 0;
        return Dolgu(y.OncekiRates1, y.Rates1) && Dolgu(y.OncekiRates2, y.Rates2)
            && Dolgu(y.OncekiRates3, y.Rates3) && Dolgu(y.OncekiRates4, y.Rates4)
            ? LogoYazimSinifi.EksikTamamlandi
            : LogoYazimSinifi.Guncellendi;
    }
}

/// <summary>Geçmişe işleme önizlemesi. Engel Yok değilse Yapilabilir false'tur.</summary>
public sealed record LogoDefterOnizlemesi(bool Yapilabilir, LogoDefterEngeli Engel, string Aday, int Yazilabilir, int Atlanan);

/// <summary>Arşivdeki Logo yazımlarından geçmiş (defter) işleri.</summary>
public static class LogoDefterYazim
{
    /// <summary>
    /// TABLEID'si bilinen (sabit ya da <paramref name="ogrenilen"/>) tabloların yazımları için ekleme/güncelleme işi, geri alındıysa
    /// ayrıca geri alma işi; hepsi <paramref name="bugun"/> günü sonradan işlenmiş sayılır.
    /// </summary>
    public static IReadOnlyList<LogoDefterIsi> GecmiseIsler(IReadOnlyList<KurDefterAdayi> adaylar, DateOnly bugun,
        IReadOnlyDictionary<string, int>? ogrenilen = null)
    {
        var isler = new List<LogoDefterIsi>();
        foreach (var a in adaylar)
        {
            if (LogoGecmis.TabloId(a.Yazim.Tablo, ogrenilen) is not { } id) continue;
            var degerler = LogoGecmis.Degerler(a.Yazim);
            var islem = a.Yazim.Islem == LogoYazimIslem.Insert ? LogoDefterIslemi.Ekleme : LogoDefterIslemi.Guncelleme;
            isler.Add(new LogoDefterIsi(id, a.Yazim.LogoRef, islem, degerler, a.AnUtc.ToLocalTime(), bugun));
            if (a.GeriAlindiUtc is { } geri)
                isler.Add(new LogoDefterIsi(id, a.Yazim.LogoRef, LogoDefterIslemi.GeriAlma, degerler, geri.ToLocalTime(), bugun));
        }
        return isler;
    }

    public static LogoDefterOnizlemesi Onizle(int adaySayisi, int isSayisi, int kullaniciNo)
    {
        var atlanan = Math.Max(0, adaySayisi - isSayisi);
        if (kullaniciNo <= 0) return new(false, LogoDefterEngeli.KullaniciSecilmemis, "", 0, adaySayisi);
        if (adaySayisi == 0) return new(false, LogoDefterEngeli.AdayYok, "", 0, 0);
        if (isSayisi == 0) return new(false, LogoDefterEngeli.TabloIdBilinmiyor, LogoGecmis.SabitiOlmayanlar, 0, atlanan);
        return new(true, LogoDefterEngeli.Yok, LogoGecmis.Tablo, isSayisi, atlanan);
    }
}
