/*
 * Chooses which column of a Logo table serves as the shared-rate flag, and turns per-firm flag
 * values into a decision on showing shared rates. Sec keeps only columns with an integer type and
 * no forbidden word in the normalized name. It then prefers known names in list order, falling
 * back to names that contain both a shared-word and a rate-word. The two-argument Karar maps one
 * firm's flag, Birlesik merges firms, and the four-argument Karar applies the user's show/hide
 * choice on top.
 */
namespace TcmbKur.Core.Logo;
public static class OrtakKurBayragi
{
    public static readonly IReadOnlyList<string> Bilinenler = new[] { "USEDAILYEXCHANGE", "USEDAILYEXCHANGES", "USECOMMONEXCHANGE", "USEGLOBALEXCHANGE", "DAILYEXCHANGE", "COMMONEXCHANGE", "GLOBALEXCHANGE", "GLOBALEXCH", "GENELKUR" };

    private static readonly string[] KurSozcukleri = ["EXCHANGE", "EXCH", "CURRENCY", "CURR", "KUR"];
    private static readonly string[] OrtakSozcukleri = ["DAILY", "COMMON", "GLOBAL", "CENTRAL", "GENEL", "ORTAK", "GUNLUK"];
    private static readonly string[] SayiTipleri = ["bit", "tinyint", "smallint", "int"];
    private static readonly string[] Yasakli = ["REF", "LOGICAL", "COUNT", "NUMBER"];

    /// <summary>
    /// Upper-cases the name and keeps only ASCII letters and digits: "Use_Daily-Exchange" becomes
    /// "USEDAILYEXCHANGE".
    /// </summary>
    public static string Normal(string? ad) => new(ad?.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray() ?? []);

    /// <summary>Bilinen ad > kur+ortak kelimesi. Sayı tipi olmayan sütun her zaman elenir: ad listesi adayları üretir, tip sıralar.</summary>
    public static string? Sec(IEnumerable<LogoSutun> sutunlar)
    {
        var adaylar = (sutunlar ?? [])
            .Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Ad))
            .Select(s => new { s.Ad, N = Normal(s.Ad), Tip = Array.IndexOf(SayiTipleri, (s.Tip ?? "").Trim().ToLowerInvariant()) })
            .Where(x => x.Tip >= 0 && x.N.Length > 0 && !Yasakli.Any(y => x.N.Contains(y, StringComparison.Ordinal)))
            .ToList();
        foreach (var bilinen in Bilinenler)
        {
            // Known names are tried in Bilinenler order, so an earlier known name wins even over a
            // later one with a narrower type.
            var hedef = adaylar.Where(x => x.N == bilinen).OrderBy(x => x.Tip).FirstOrDefault();
            if (hedef is not null) return hedef.Ad;
        }
        return adaylar
            .Where(x => OrtakSozcukleri.Any(o => x.N.Contains(o, StringComparison.Ordinal))
                && KurSozcukleri.Any(k => x.N.Contains(k, StringComparison.Ordinal)))
            .OrderBy(x => x.Tip).ThenBy(x => x.N.Length).ThenBy(x => x.N, StringComparer.Ordinal)
            .FirstOrDefault()?.Ad;
    }

    /// <summary>Bu firmanın bayrağı NE DİYOR. true = ortak kurlar burada geçerli (OK).</summary>
    public static LogoKurKaynagi Karar(bool? bayrak, bool kendiTablosuVar)
    {
        if (bayrak is null) return LogoKurKaynagi.Bilinmiyor;
        if (bayrak.Value) return LogoKurKaynagi.Ortak;
        // A false flag sends a firm to its own rates only if it has its own table; otherwise it
        // still uses the shared ones.
        return kendiTablosuVar ? LogoKurKaynagi.Firma : LogoKurKaynagi.Ortak;
    }

    public static LogoKurKaynagi Birlesik(IEnumerable<LogoKurKaynagi> secililer)
    {
        var tum = secililer?.ToList() ?? [];
        if (tum.Count == 0) return LogoKurKaynagi.Bilinmiyor;
        // One unknown firm makes the whole result unknown; otherwise a single Ortak is enough, so
        // [Firma, Ortak] gives Ortak.
        if (tum.Contains(LogoKurKaynagi.Bilinmiyor)) return LogoKurKaynagi.Bilinmiyor;
        return tum.Contains(LogoKurKaynagi.Ortak) ? LogoKurKaynagi.Ortak : LogoKurKaynagi.Firma;
    }

    public static bool Ortak(OrtakTabloSecimi secim, LogoKurKaynagi kaynak) => secim switch
    {
        OrtakTabloSecimi.Goster => true,
        OrtakTabloSecimi.Gizle => false,
        _ => kaynak != LogoKurKaynagi.Firma
    };

    public static LogoOrtakKarar Karar(OrtakTabloSecimi secim, LogoKurKaynaklari kaynaklar,
        IReadOnlyList<int> istenenFirmalar, bool tumFirmalar)
    {
        var firmalar = kaynaklar?.Firmalar ?? Array.Empty<LogoFirmaKurKaynagi>();
        var istenen = istenenFirmalar ?? Array.Empty<int>();
        // Requested firm numbers absent from kaynaklar are ignored. An empty result reaches
        // Birlesik and yields Bilinmiyor.
        var hedef = tumFirmalar ? firmalar : firmalar.Where(f => istenen.Contains(f.FirmNr)).ToList();
        var kaynak = Birlesik(hedef.Select(f => f.Kaynak));
        return new LogoOrtakKarar(Ortak(secim, kaynak), kaynak, kaynaklar?.Sutun, secim);
    }
}
