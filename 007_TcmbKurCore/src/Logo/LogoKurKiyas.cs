using Erp.Tcmb;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;

namespace TcmbKur.Core.Logo;

/// <summary>Bir kur sütununda TCMB'den beklenen ile Logo'daki değerin farkı (Sapma = Logo − Beklenen).</summary>
public sealed record LogoKurFark(int Sutun, KurKaynak Kaynak, double Beklenen, double Logo, double Sapma);

/// <summary>Kıyas sonucunun durum sayıları; sorunlu = yazılmış olmayan her satır.</summary>
public sealed record LogoKurOzet(int Yazilmis, int DegerFarkli, int Yazilmamis, int ArsivdeYok, int Tanimsiz, int Toplam)
{
    public int Sorunlu => Toplam - Yazilmis;
}

/// <summary>Logo kur görünümünün kapsamı: yalnız genel tablo, seçili firmalar ya da tüm firmalar.</summary>
public sealed record LogoKurKapsam(bool YalnizOrtak, IReadOnlyList<int> Firmalar, bool TumFirmalar, OrtakTabloSecimi OrtakSecim)
{
    /// <summary>"genel" = yalnız genel tablo; "ayar" = ayarlardaki firmalar; "tum" = tüm firmalar; sayı = o firma.</summary>
    public static LogoKurKapsam Coz(string secim, OrtakTabloSecimi ortak) => secim switch
    {
        "genel" => new(true, [], false, ortak),
        "tum" => new(false, [], true, ortak),
        _ when int.TryParse(secim, out var nr) => new(false, [nr], false, ortak),
        _ => new(false, [], false, ortak),
    };
}

/// <summary>Kıyas tablosunun bir satırı: bir tablo, gün ve kod.</summary>
public sealed record LogoKurKiyasSatiri(
    DateOnly Tarih, DateOnly? BultenTarihi, int FirmNr, string Tablo, string TabloAd, string Kod, int? CrType,
    LogoKurDurum Durum, IReadOnlyList<LogoKurFark> Farklar,
    double? Beklenen1, double? Beklenen2, double? Beklenen3, double? Beklenen4,
    double? Logo1, double? Logo2, double? Logo3, double? Logo4,
    DateTime? Edate, int? Lref, bool Onayli, LogoDenetim Denetim);

/// <summary>
/// Logo kur tablolarını TCMB arşiviyle kıyaslar. Logo günü T'nin bülteni, T'den (bülten aynı gün
/// değilse T−1'den) en çok <see cref="GeriGun"/> gün geriye kadarki son bültendir; böylece hafta
/// sonu ve tatil günleri önceki bülteni alır.
/// </summary>
public static class LogoKurKiyas
{
    public const int GeriGun = 7;
    private const double Esik = 5e-7;

    /// <summary>Arşivin okunacağı ilk gün: pencere başından geri bakma payı kadar önce.</summary>
    public static DateOnly? ArsivBasi(DateOnly? bas, bool bultenAyniGun)
        => bas?.AddDays(-(GeriGun + (bultenAyniGun ? 0 : 1)));

    /// <summary>Eşleştirmeye göre bir arşiv satırının dört beklenen kuru.</summary>
    private static double[] Beklenen(KurSatirKaydi s, KurEslestirme e, bool birimeBol)
    {
        var bolen = birimeBol && s.Birim > 1 ? s.Birim : 1m;
        decimal Deger(KurKaynak k) => k switch
        {
            KurKaynak.DovizAlis => s.DovizAlis,
            KurKaynak.DovizSatis => s.DovizSatis,
            KurKaynak.EfektifAlis => s.EfektifAlis,
            _ => s.EfektifSatis,
        };
        return Enumerable.Range(1, 4).Select(i => (double)(Deger(e.Kaynak(i)) / bolen)).ToArray();
    }

    public static IReadOnlyList<LogoKurKiyasSatiri> Kiyasla(IReadOnlyList<LogoKurTablosu> tablolar, IReadOnlyList<KurSatirKaydi> arsiv,
        IReadOnlyList<LogoKurKaydi> kayitlar, KurAyarlari ayar, LogoKurSozlugu sozluk)
    {
        var bultenler = arsiv.GroupBy(a => a.BultenTarihi).ToDictionary(g => g.Key,
            g => g.GroupBy(a => a.Kod, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase));
        var gunler = bultenler.Keys.Order().ToList();
        var ayniGun = ayar.BultenAyniGun;
        DateOnly? BultenGunu(DateOnly t)
        {
            var son = ayniGun ? t : t.AddDays(-1);
            var b = gunler.LastOrDefault(g => g <= son);
            return b != default && b >= son.AddDays(-GeriGun) ? b : null;
        }

        var satirlar = new List<LogoKurKiyasSatiri>();
        var gorulen = new HashSet<(int, DateOnly, string)>();
        var adlar = tablolar.ToDictionary(t => t.Tablo, t => t.Ad, StringComparer.OrdinalIgnoreCase);
        foreach (var k in kayitlar)
        {
            if (k.Kod is null || !ayar.KodSecili(k.Kod)) continue;
            gorulen.Add((k.FirmNr, k.Tarih, k.Kod.ToUpperInvariant()));
            double[] logo = [k.Rates1, k.Rates2, k.Rates3, k.Rates4];
            var bulten = BultenGunu(k.Tarih);
            KurSatirKaydi? a = null;
            if (bulten is { } bg) bultenler[bg].TryGetValue(k.Kod, out a);
            var beklenen = a is null ? null : Beklenen(a, ayar.Eslestirme, ayar.BirimeBol);
            var farklar = new List<LogoKurFark>();
            for (var i = 0; beklenen != null && i < 4; i++)
                if (Math.Abs(logo[i] - beklenen[i]) > Esik * Math.Max(1, Math.Abs(beklenen[i])))
                    farklar.Add(new LogoKurFark(i + 1, ayar.Eslestirme.Kaynak(i + 1), beklenen[i], logo[i], logo[i] - beklenen[i]));
            var durum = a is null ? LogoKurDurum.ArsivdeYok : farklar.Count == 0 ? LogoKurDurum.Yazilmis : LogoKurDurum.DegerFarkli;
            satirlar.Add(new LogoKurKiyasSatiri(k.Tarih, a is null ? null : bulten, k.FirmNr, k.Tablo, adlar.GetValueOrDefault(k.Tablo, ""),
                k.Kod, k.CrType, durum, farklar, beklenen?[0], beklenen?[1], beklenen?[2], beklenen?[3],
                logo[0], logo[1], logo[2], logo[3], k.Edate, k.Lref, k.Onayli, k.Denetim));
        }

        // Every selected archived code should be in every table on its bulletin's target day.
        foreach (var (bg, kodlar) in bultenler)
        {
            var hedef = ayniGun ? bg : BultenTakvimi.IlanGecerliGunu(bg);
            foreach (var t in tablolar)
                foreach (var (kod, a) in kodlar)
                {
                    if (!ayar.KodSecili(kod) || gorulen.Contains((t.FirmNr, hedef, kod.ToUpperInvariant()))) continue;
                    var tur = sozluk.Tur(kod);
                    var b = Beklenen(a, ayar.Eslestirme, ayar.BirimeBol);
                    satirlar.Add(new LogoKurKiyasSatiri(hedef, bg, t.FirmNr, t.Tablo, t.Ad, a.Kod, tur,
                        tur is null ? LogoKurDurum.Tanimsiz : LogoKurDurum.Yazilmamis, [], b[0], b[1], b[2], b[3],
                        null, null, null, null, null, null, false, LogoDenetim.Yok));
                }
        }
        return satirlar.OrderByDescending(s => s.Tarih).ThenBy(s => s.FirmNr).ThenBy(s => s.Kod, StringComparer.Ordinal).ToList();
    }

    /// <summary>İstenen tarih penceresindeki satırlar (açık uçlar sınırsız).</summary>
    public static IReadOnlyList<LogoKurKiyasSatiri> Pencerele(IReadOnlyList<LogoKurKiyasSatiri> satirlar, DateOnly? bas, DateOnly? bit)
        => satirlar.Where(s => (bas is null || s.Tarih >= bas) && (bit is null || s.Tarih <= bit)).ToList();

    public static LogoKurOzet Ozetle(IReadOnlyList<LogoKurKiyasSatiri> satirlar)
    {
        int Say(LogoKurDurum d) => satirlar.Count(s => s.Durum == d);
        return new LogoKurOzet(Say(LogoKurDurum.Yazilmis), Say(LogoKurDurum.DegerFarkli), Say(LogoKurDurum.Yazilmamis),
            Say(LogoKurDurum.ArsivdeYok), Say(LogoKurDurum.Tanimsiz), satirlar.Count);
    }
}
