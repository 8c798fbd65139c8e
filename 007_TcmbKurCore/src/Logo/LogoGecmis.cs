namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo geçmiş (defter) tablosu: kur tablolarındaki satırların kim/ne zaman izi. Tek tablo,
/// satırın tablosu TABLEID ile, satırın kendisi DATAREF (= LREF) ile ayrılır.
/// </summary>
public static class LogoGecmis
{
    /// <summary>Geçmiş tablosunun adı.</summary>
    public const string Tablo = "DEFTERI";

    /// <summary>
    /// Sabit bilinen TABLEID'ler. (inferred) Yalnız genel tablo sabittir; firma tablolarınınki
    /// öğrenilir (<see cref="LogoTabloIdOgrenme"/>). Gerçek bir Logo'da doğrulanmalıdır.
    /// </summary>
    private static readonly Dictionary<string, int> Sabitler = new(StringComparer.OrdinalIgnoreCase)
    {
        [LogoExchangeWriter.GenelTablo] = 371,
    };

    /// <summary>Tablonun geçmişi hangi tabloda; kur tablosu değilse null.</summary>
    public static string? DefterTablosu(string tablo)
    {
        var t = (tablo ?? "").Trim().ToUpperInvariant();
        return t == LogoExchangeWriter.GenelTablo || LogoExchangeWriter.FirmaNo(t) is not null ? Tablo : null;
    }

    /// <summary>Tablonun sabit TABLEID'si; bilinmiyorsa null.</summary>
    public static int? TabloId(string tablo)
        => Sabitler.TryGetValue((tablo ?? "").Trim(), out var id) ? id : null;

    /// <summary>Sabit TABLEID'si olan, yoksa öğrenilmiş haritadaki kimlik.</summary>
    public static int? TabloId(string tablo, IReadOnlyDictionary<string, int>? ogrenilen)
        => TabloId(tablo) ?? (ogrenilen != null && ogrenilen.TryGetValue((tablo ?? "").Trim().ToUpperInvariant(), out var id) ? id : null);

    /// <summary>Sabit TABLEID'si olmayan kur tabloları (önizlemede gösterilir).</summary>
    public static string SabitiOlmayanlar => LogoExchangeWriter.FirmaTablosu(0).Replace("000", "###");

    /// <summary>Bir yazımın geçmişe yazılan açıklaması (MODIFTXT); yazım ve tamamlama aynı metni üretir.</summary>
    public static string Degerler(LogoYazimKaydi y)
        => FormattableString.Invariant($"{y.Kod} {LogoDate.FromInt(y.DateInt):yyyy-MM-dd} R1={y.Rates1} R2={y.Rates2} R3={y.Rates3} R4={y.Rates4}");

    /// <summary>MODIFTXT: işlem adı, değerler ve sonradan işlendiyse o gün.</summary>
    public static string Aciklama(LogoDefterIsi i)
        => $"TCMBKUR {i.Islem}: {i.Degerler}" + (i.Sonradan is { } s ? $" (sonradan {s:yyyy-MM-dd})" : "");
}

/// <summary>Öğrenilmiş bir TABLEID ve dayandığı geçmiş satırı (tabloid.json).</summary>
public sealed record LogoTabloIdKaniti(
    string Tablo,
    int TabloId,
    int DefterSira,
    int Lref,
    DateTimeOffset OgrenmeAni,
    DateTime? DefterAni);

/// <summary>Öğrenme denemesinin sonucu; Adaylar pencerede bulunan geçmiş satırlarıdır.</summary>
public sealed record LogoTabloIdOgrenmeSonucu(
    LogoTabloIdOgrenmeDurumu Durum,
    LogoTabloIdKaniti? Kanit,
    IReadOnlyList<LogoDefterAdayi> Adaylar,
    string Tablo,
    int Lref,
    DateTimeOffset An);

/// <summary>
/// TABLEID öğrenme: kullanıcı pencereyi açtıktan sonra Logo'da satırı değiştirir; Logo'nun o
/// satır (DATAREF = LREF) için yazdığı geçmiş kayıtlarının TABLEID'si tablonunkidir.
/// </summary>
public static class LogoTabloIdOgrenme
{
    public static LogoTabloIdOgrenmeSonucu Ogren(string tablo, int lref, DateTime baslangic,
        IReadOnlyList<LogoDefterAdayi> adaylar, DateTimeOffset simdi)
    {
        var t = (tablo ?? "").Trim().ToUpperInvariant();
        LogoTabloIdOgrenmeSonucu Sonuc(LogoTabloIdOgrenmeDurumu d, IReadOnlyList<LogoDefterAdayi> a, LogoTabloIdKaniti? k = null)
            => new(d, k, a, t, lref, simdi);
        if (LogoGecmis.DefterTablosu(t) == null) return Sonuc(LogoTabloIdOgrenmeDurumu.TabloTaninmiyor, []);
        // Only entries made inside the window count; saniye hassasiyeti için pencere başı saniyeye yuvarlanır.
        var bas = baslangic.AddTicks(-(baslangic.Ticks % TimeSpan.TicksPerSecond));
        var pencere = adaylar.Where(a => a.DataRef == lref && a.DefterAni is { } an && an >= bas).ToList();
        if (pencere.Count == 0) return Sonuc(LogoTabloIdOgrenmeDurumu.AdayYok, []);
        var idler = pencere.Select(a => a.TabloId).Distinct().ToList();
        // A fixed id that the window does not confirm is a conflict, not a new id.
        if (LogoGecmis.TabloId(t) is { } sabit && !idler.Contains(sabit))
            return Sonuc(LogoTabloIdOgrenmeDurumu.Celiski, pencere);
        if (idler.Count > 1 && LogoGecmis.TabloId(t) is null) return Sonuc(LogoTabloIdOgrenmeDurumu.Belirsiz, pencere);
        var secilen = LogoGecmis.TabloId(t) ?? idler[0];
        var sonuc = Sonuc(LogoTabloIdOgrenmeDurumu.Ogrenildi, pencere);
        return sonuc with { Kanit = Sec(sonuc, secilen) };
    }

    /// <summary>Adaylardan verilen TABLEID'li en son geçmiş satırının kanıtı; yoksa null.</summary>
    public static LogoTabloIdKaniti? Sec(LogoTabloIdOgrenmeSonucu sonuc, int tabloId)
        => sonuc.Adaylar.Where(a => a.TabloId == tabloId).OrderByDescending(a => a.DefterSira).FirstOrDefault() is { } a
            ? new LogoTabloIdKaniti(sonuc.Tablo, tabloId, a.DefterSira, sonuc.Lref, sonuc.An, a.DefterAni)
            : null;
}
