/*
 * Reads Logo exchange-rate tables without writing to them. The records describe the readable
 * tables, the CRTYPE ↔ code map, the rows read, history rows and who-changed-what audit data.
 * LogoKurOkuyucu opens a new connection through LogoSql on each call and uses a table only after
 * checking sys.tables for it. It maps CRTYPE to a code with the dictionary. When a table's TABLEID
 * is fixed or learned, it adds an audit trail built by LogoDenetim.Gecmisten from the history rows
 * for each LREF.
 */
namespace TcmbKur.Core.Logo;

/// <summary>Okunabilen bir kur tablosu; firma 0 genel tablodur (L_DAILYEXCHANGES).</summary>
public sealed record LogoKurTablosu(int FirmNr, string Ad, string Tablo);

/// <summary>Logo para birimi listesi: kod ↔ CRTYPE (L_CURRENCYLIST).</summary>
public sealed record LogoKurSozlugu(IReadOnlyDictionary<string, int> Turler)
{
    /// <summary>
    /// A null code is looked up as the empty string; case handling comes from the dictionary's
    /// comparer, which SozlukAsync makes case-insensitive.
    /// </summary>
    public int? Tur(string kod) => Turler.TryGetValue(kod ?? "", out var t) ? t : null;
    /// <summary>
    /// Reverse lookup scans every entry; an unknown type returns the default pair, whose Key is
    /// null.
    /// </summary>
    public string? Kod(int tur) => Turler.FirstOrDefault(k => k.Value == tur).Key;
}

/// <summary>Logo kur tablosundan okunan bir satır; Kod sözlükte yoksa null.</summary>
public sealed record LogoKurKaydi(
    int FirmNr, string Tablo, int Lref, DateOnly Tarih, int CrType, string? Kod,
    double Rates1, double Rates2, double Rates3, double Rates4,
    DateTime? Edate, bool Onayli, LogoDenetim Denetim);

/// <summary>Logo geçmiş tablosunun bir satırı (TABLEID öğrenme adayı ve denetim izi).</summary>
public sealed record LogoDefterAdayi(
    int DefterSira, int TabloId, int DataRef, DateTime? DefterAni, int KullaniciNo, string Kullanici, string Aciklama);

/// <summary>Geçmişteki bir işlem (detay ekranı).</summary>
public sealed record LogoDenetimIslemi(DateTime? An, string Kullanici, int? KullaniciNo, string? Aciklama);

/// <summary>Satırın kim/ne zaman bilgisi; Bos ise bilinmiyor.</summary>
public sealed record LogoDenetim(
    LogoDenetimKaynagi Kaynak,
    string Ekleyen, int? EkleyenNo, DateTime? EklemeAni,
    string Degistiren, int? DegistirenNo, DateTime? DegistirmeAni,
    IReadOnlyList<LogoDenetimIslemi> Islemler)
{
    /// <summary>
    /// Shared empty value; its Kaynak makes Bos true.
    /// </summary>
    public static readonly LogoDenetim Yok = new(LogoDenetimKaynagi.Yok, "", null, null, "", null, null, []);
    public bool Bos => Kaynak == LogoDenetimKaynagi.Yok;

    /// <summary>Geçmiş kayıtlarından (eskiden yeniye): ilk kayıt ekleyen, son kayıt değiştiren.</summary>
    public static LogoDenetim Gecmisten(IReadOnlyList<LogoDefterAdayi> g)
    {
        if (g.Count == 0) return Yok;
        // The caller must pass entries oldest first, as DefterTabloAsync orders them by
        // LOGICALREF; with one entry, the same person is both adder and changer.
        LogoDefterAdayi ilk = g[0], son = g[^1];
        return new(LogoDenetimKaynagi.Gecmis, ilk.Kullanici, ilk.KullaniciNo, ilk.DefterAni,
            son.Kullanici, son.KullaniciNo, son.DefterAni,
            g.Select(x => new LogoDenetimIslemi(x.DefterAni, x.Kullanici, x.KullaniciNo, x.Aciklama)).ToList());
    }
}

/// <summary>
/// Logo kur tablolarını okur (yalnız okuma). Öğrenilmiş TABLEID haritası verilirse geçmiş tablosundan
/// satırların denetim izi de okunur.
/// </summary>
public sealed class LogoKurOkuyucu(string connectionString, IReadOnlyDictionary<string, int>? tabloIdHaritasi) : ILogoKurOkuyucu
{
    public async Task<IReadOnlyList<LogoKurTablosu>> TablolariListeleAsync(bool daily, CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(connectionString, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        var liste = new List<LogoKurTablosu>();
        // The general table (firm 0) is offered only when daily is true and the table exists.
        if (daily && tablolar.Contains(LogoExchangeWriter.GenelTablo))
            liste.Add(new LogoKurTablosu(0, "Genel", LogoExchangeWriter.GenelTablo));
        // Firms come in NR order from the sorted map; a firm is listed only when its own rate
        // table exists.
        foreach (var (nr, ad) in await LogoSql.FirmalarAsync(con, ct))
            if (tablolar.Contains(LogoExchangeWriter.FirmaTablosu(nr)))
                liste.Add(new LogoKurTablosu(nr, ad, LogoExchangeWriter.FirmaTablosu(nr)));
        return liste;
    }

    public async Task<LogoKurSozlugu> SozlukOkuAsync(CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(connectionString, ct);
        return await LogoSql.SozlukAsync(con, ct);
    }

    public async Task<LogoKurKaynaklari> KurKaynaklariAsync(CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(connectionString, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        // Sec picks the flag column from L_CAPIFIRM's columns; when it finds none, firms are
        // listed with a null flag.
        var sutun = OrtakKurBayragi.Sec(await LogoSql.SutunlarAsync(con, "L_CAPIFIRM", ct));
        var firmalar = sutun is null
            ? (await LogoSql.FirmalarAsync(con, ct)).Select(f => (Nr: f.Key, Ad: f.Value, Bayrak: (bool?)null)).ToList()
            : await LogoSql.BayraklarAsync(con, sutun, ct);
        var liste = firmalar.Select(f =>
        {
            var tablosuVar = tablolar.Contains(LogoExchangeWriter.FirmaTablosu(f.Nr));
            return new LogoFirmaKurKaynagi(f.Nr, f.Ad, tablosuVar, OrtakKurBayragi.Karar(f.Bayrak, tablosuVar));
        }).ToList();
        return new LogoKurKaynaklari(sutun!, liste);
    }

    public async Task<IReadOnlyList<LogoKurKaydi>> OkuAsync(IReadOnlyList<LogoKurTablosu> tablolar, DateOnly? bas, DateOnly? bit,
        LogoKurSozlugu sozluk, int enFazla, CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(connectionString, ct);
        var gecmisVar = (await LogoSql.TablolarAsync(con, ct)).Contains(LogoGecmis.Tablo);
        var sonuc = new List<LogoKurKaydi>();
        foreach (var t in tablolar)
        {
            // Open ends become 0 and int.MaxValue, so a missing bound reads the whole table on
            // that side.
            var satirlar = await LogoSql.KurlarAsync(con, t.Tablo, bas is { } b ? LogoDate.ToInt(b) : 0,
                bit is { } e ? LogoDate.ToInt(e) : int.MaxValue, ct);
            // The audit trail needs the table's TABLEID: fixed, or learned when learning is on.
            var gecmis = gecmisVar && LogoGecmis.TabloId(t.Tablo, tabloIdHaritasi) is { } id
                ? (await LogoSql.DefterTabloAsync(con, id, ct)).ToLookup(g => g.DataRef)
                : null;
            foreach (var s in satirlar)
            {
                // enFazla caps the total across all tables, checked before adding; earlier tables
                // fill first, and rows come newest first. For example, enFazla 0 returns an empty
                // list at the first row.
                if (sonuc.Count >= enFazla) return sonuc;
                // Rows with an unreadable DATE_ are skipped and do not count toward the cap.
                if (!Tarih(s.Tarih, out var gun)) continue;
                var denetim = gecmis is null ? LogoDenetim.Yok : LogoDenetim.Gecmisten(gecmis[s.Lref].ToList());
                // Kod is null when CRTYPE is not in the dictionary.
                sonuc.Add(new LogoKurKaydi(t.FirmNr, t.Tablo, s.Lref, gun, s.Tur, sozluk.Kod(s.Tur),
                    s.Rates[0], s.Rates[1], s.Rates[2], s.Rates[3], s.Edate, s.Onayli, denetim));
            }
        }
        return sonuc;
    }

    public async Task<IReadOnlyList<LogoDefterAdayi>> DefterAdaylariAsync(string tablo, int lref, CancellationToken ct)
    {
        // Non-rate tables return empty without opening a connection.
        if (LogoGecmis.DefterTablosu(tablo) is null) return [];
        await using var con = await LogoSql.AcAsync(connectionString, ct);
        if (!(await LogoSql.TablolarAsync(con, ct)).Contains(LogoGecmis.Tablo)) return [];
        // Returns every history row for this LREF whatever its TABLEID, so learning can see which
        // TABLEID Logo used.
        return await LogoSql.DefterSatirAsync(con, lref, ct);
    }

    /// <summary>Bozuk DATE_ değerli satırlar atlanır.</summary>
    private static bool Tarih(int deger, out DateOnly gun)
    {
        // Only ArgumentOutOfRangeException from FromInt marks a bad date; other exceptions
        // propagate.
        try { gun = LogoDate.FromInt(deger); return true; }
        catch (ArgumentOutOfRangeException) { gun = default; return false; }
    }
}
