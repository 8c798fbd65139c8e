/*
 * Reads and writes daily rate rows in per-company tables (LG_EXCHANGE_ plus a three-digit company
 * number) and in the general table, keyed by currency type and integer date through the LogoSql
 * helpers. Each public method opens its own connection. YazAsync, GeriAlAsync and
 * DefterTamamlaAsync each do all their changes in one transaction committed at the end, so an
 * exception before the commit leaves nothing written. YazAsync returns a record per changed row
 * holding its prior values, and GeriAlAsync undoes those records only where the row still holds
 * exactly what was written. KontrolAsync reports, for each table, which expected codes have no row
 * or only zero rates.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo kur tablolarına yazar: firma tabloları (LG_EXCHANGE_###) ve genel günlük tablo
/// (L_DAILYEXCHANGES). Satır anahtarı CRTYPE + DATE_; kod → CRTYPE L_CURRENCYLIST'ten.
/// Her yazım önceki değerleriyle kaydedilir, böylece <see cref="GeriAlAsync"/> geri alabilir.
/// </summary>
public sealed class LogoExchangeWriter : ILogoExchangeWriter
{
    public const string GenelTablo = "L_DAILYEXCHANGES";
    private const string FirmaOnek = "LG_EXCHANGE_";
    /// <summary>Kurlar bu kadar yakınsa aynı sayılır (Logo float tutar).</summary>
    internal const double Esik = 1e-7;

    /// <summary>
    /// Connection string; every operation opens a fresh connection from it.
    /// </summary>
    private readonly string _cs;
    private readonly ILogger _log;
    /// <summary>
    /// Passed to LogoGecmis.TabloId; when null, only the fixed TABLEIDs lead to history entries.
    /// </summary>
    private readonly IReadOnlyDictionary<string, int>? _tabloIdHaritasi;

    /// <param name="tabloIdHaritasi">Öğrenilmiş TABLEID'ler; geçmiş kayıtları sabit TABLEID'ye ek olarak bunlarla yazılır.</param>
    public LogoExchangeWriter(string connectionString, ILogger<LogoExchangeWriter>? logger,
        IReadOnlyDictionary<string, int>? tabloIdHaritasi = null)
    {
        _cs = connectionString;
        // A missing logger is replaced by NullLogger, so the logging calls below need no null
        // checks.
        _log = (ILogger?)logger ?? NullLogger.Instance;
        _tabloIdHaritasi = tabloIdHaritasi;
    }

    /// <summary>Firmanın kur tablosu: 7 → LG_EXCHANGE_007.</summary>
    public static string FirmaTablosu(int firmNr) => FirmaOnek + firmNr.ToString("000");

    /// <summary>LG_EXCHANGE_### adından firma numarası; başka tablo ise null.</summary>
    internal static int? FirmaNo(string tablo)
        => tablo.StartsWith(FirmaOnek, StringComparison.OrdinalIgnoreCase) && tablo.Length == FirmaOnek.Length + 3
           && int.TryParse(tablo.AsSpan(FirmaOnek.Length), out var nr) ? nr : null;

    /// <summary>Firma 0 genel tablodur.</summary>
    internal static string Tablo(int firmNr) => firmNr == 0 ? GenelTablo : FirmaTablosu(firmNr);

    /// <summary>
    /// Returns a list of problems, where an empty list means the test passed. A SqlException during
    /// the checks becomes a single entry and stops the remaining checks.
    /// </summary>
    public async Task<IReadOnlyList<string>> TestAsync(CancellationToken ct)
    {
        var sorunlar = new List<string>();
        // Bağlantı kurulamazsa istisna çağırana gider (sayfa "bağlantı testi başarısız" der).
        await using var con = await LogoSql.AcAsync(_cs, ct);
        try
        {
            var tablolar = await LogoSql.TablolarAsync(con, ct);
            // These four tables must exist; each missing one adds a problem line.
            foreach (var t in new[] { "L_CAPIFIRM", "L_CAPIUSER", "L_CURRENCYLIST", GenelTablo })
                if (!tablolar.Contains(t)) sorunlar.Add($"{t} tablosu bulunamadı.");
            // The login must be able to insert and update every rate table that a write may reach.
            foreach (var t in tablolar.Where(t => t.Equals(GenelTablo, StringComparison.OrdinalIgnoreCase) || FirmaNo(t) is not null).Order(StringComparer.Ordinal))
                foreach (var izin in new[] { "INSERT", "UPDATE" })
                    if (!await LogoSql.IzinVarAsync(con, t, izin, ct)) sorunlar.Add($"{t}: {izin} izni yok.");
        }
        catch (SqlException ex) { sorunlar.Add(ex.Message); }
        return sorunlar;
    }

    /// <summary>
    /// Each company is paired with whether its rate table exists; company 7, for example, is marked
    /// by the presence of LG_EXCHANGE_007.
    /// </summary>
    public async Task<IReadOnlyList<LogoFirma>> FirmalariListeleAsync(CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(_cs, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        return (await LogoSql.FirmalarAsync(con, ct))
            .Select(f => new LogoFirma(f.Key, f.Value, tablolar.Contains(FirmaTablosu(f.Key)))).ToList();
    }

    public async Task<IReadOnlyList<LogoKullanici>> KullanicilariListeleAsync(CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(_cs, ct);
        return (await LogoSql.KullanicilarAsync(con, ct)).Select(k => new LogoKullanici(k.Key, k.Value)).ToList();
    }

    public async Task<LogoYazimSonucu> YazAsync(LogoYazimIstegi istek, CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(_cs, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        var sozluk = await LogoSql.SozlukAsync(con, ct);
        var uyarilar = new List<Uyari>();
        var hedefler = new List<int>();
        // Duplicate company numbers are collapsed. A missing table is a warning and is left out of
        // the targets, never an error.
        foreach (var nr in istek.FirmaNolari.Distinct())
        {
            if (tablolar.Contains(FirmaTablosu(nr))) hedefler.Add(nr);
            else uyarilar.Add(new Uyari($"Firma {nr:000}: {FirmaTablosu(nr)} tablosu yok; yazılmadı."));
        }
        if (istek.DailyYaz)
        {
            // The general table becomes target 0, placed after all the companies.
            if (tablolar.Contains(GenelTablo)) hedefler.Add(0);
            else uyarilar.Add(new Uyari($"{GenelTablo} tablosu yok; genel tabloya yazılmadı."));
        }
        // An undefined code is warned about once here, but it is counted as skipped once per
        // target table in the loop below.
        foreach (var k in istek.Kurlar.Where(k => sozluk.Tur(k.Kod) is null))
            uyarilar.Add(new Uyari($"{k.Kod}: Logo para birimi listesinde tanımsız; yazılmadı."));

        var tarih = LogoDate.ToInt(istek.HedefTarih);
        var edate = istek.HedefTarih.ToDateTime(TimeOnly.MinValue);
        short onay = (short)(istek.Onayli ? 1 : 0);
        // The approval date is today's local date only for approved writes; otherwise it is 0.
        var onayTarih = istek.Onayli ? LogoDate.ToInt(DateOnly.FromDateTime(DateTime.Now)) : 0;
        int eklenen = 0, guncellenen = 0, tamamlanan = 0, atlanan = 0;
        var kayitlar = new List<LogoYazimKaydi>();

        // One transaction: either the whole run lands and its records are returned, or nothing does.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
        foreach (var nr in hedefler)
        {
            var tablo = Tablo(nr);
            foreach (var k in istek.Kurlar)
            {
                // With three target tables, one undefined code adds 3 to atlanan.
                if (sozluk.Tur(k.Kod) is not { } tur) { atlanan++; continue; }
                double[] yeni = [k.Rates1, k.Rates2, k.Rates3, k.Rates4];
                var mevcut = await LogoSql.SatirAsync(con, tx, tablo, tur, tarih, ct);
                if (mevcut is null)
                {
                    await LogoSql.EkleAsync(con, tx, tablo, tur, tarih, yeni, edate, onay, onayTarih, ct);
                    // The row is read again after the insert to obtain its row reference for the
                    // write record.
                    var lref = (await LogoSql.SatirAsync(con, tx, tablo, tur, tarih, ct))!.Lref;
                    kayitlar.Add(Kayit(nr, tablo, LogoYazimIslem.Insert, lref, tarih, tur, k.Kod, yeni, null));
                    eklenen++;
                    continue;
                }
                // Rates within Esik of the stored ones count as unchanged, so the row is skipped
                // and no record is made.
                if (Ayni(mevcut.Rates, yeni)) { atlanan++; continue; }
                double[] yazilan;
                if (istek.Guncelle) yazilan = yeni;
                else
                {
                    // Without Guncelle only empty (0) columns are filled; set values stay.
                    yazilan = mevcut.Rates.Select((r, i) => r == 0 ? yeni[i] : r).ToArray();
                    // Example: stored [35.1, 0, 0, 0] and new [35.2, 35.3, 35.4, 35.5] give [35.1,
                    // 35.3, 35.4, 35.5]. A row with no zero column is unchanged and is skipped.
                    if (Ayni(mevcut.Rates, yazilan)) { atlanan++; continue; }
                }
                await LogoSql.GuncelleAsync(con, tx, tablo, mevcut.Lref, yazilan, edate, onay, onayTarih, ct);
                // The record keeps the row's prior rates, date and approval fields so that
                // GeriAlAsync can restore them.
                var kayit = Kayit(nr, tablo, LogoYazimIslem.Update, mevcut.Lref, tarih, tur, k.Kod, yazilan, mevcut);
                kayitlar.Add(kayit);
                // An update counts as filled (tamamlanan) when each column was previously null,
                // zero or already equal; with Guncelle, overwriting 35.1 by 35.2 counts as
                // updated.
                if (LogoYazimSiniflandirma.Sinifla(kayit) == LogoYazimSinifi.EksikTamamlandi) tamamlanan++;
                else guncellenen++;
            }
        }
        // History entries are written only when a user is chosen and at least one row changed.
        if (istek.KullaniciNo > 0 && kayitlar.Count > 0)
        {
            // The writing Logo user is recorded in the history table for tables with a known (fixed or learned) TABLEID.
            var ad = (await LogoSql.KullanicilarAsync(con, ct, tx)).GetValueOrDefault(istek.KullaniciNo, "");
            // A record gets a history entry only if its table has a known TABLEID and the history
            // table exists; otherwise it gets none, without a warning.
            foreach (var y in kayitlar)
                if (LogoGecmis.TabloId(y.Tablo, _tabloIdHaritasi) is { } id && tablolar.Contains(LogoGecmis.Tablo))
                    await LogoSql.GecmisEkleAsync(con, tx, new LogoDefterIsi(id, y.LogoRef,
                        y.Islem == LogoYazimIslem.Insert ? LogoDefterIslemi.Ekleme : LogoDefterIslemi.Guncelleme,
                        LogoGecmis.Degerler(y), DateTime.Now), istek.KullaniciNo, ad, ct);
        }
        // Commit happens only after all rows and history entries are written; an earlier exception
        // disposes the transaction uncommitted, which rolls it back.
        await tx.CommitAsync(ct);

        _log.LogInformation("Logo yazımı {Tarih:yyyy-MM-dd}: {Tablo} tablo, eklenen {E}, güncellenen {G}, tamamlanan {T}, atlanan {A} (onaylı {O}, güncelle {Gu}, kullanıcı {K})",
            istek.HedefTarih, hedefler.Count, eklenen, guncellenen, tamamlanan, atlanan, istek.Onayli, istek.Guncelle, istek.KullaniciNo);
        foreach (var u in uyarilar) _log.LogWarning("Logo yazımı: {Uyari}", u.Metin);
        // The table count given to the result excludes the general table (target 0).
        return new LogoYazimSonucu(eklenen, guncellenen, atlanan, hedefler.Count(n => n != 0), kayitlar, uyarilar, tamamlanan);
    }

    public async Task<LogoGeriAlmaSonucu> GeriAlAsync(IReadOnlyList<LogoYazimKaydi> kayitlar, int kullaniciNo, CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(_cs, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        // The user name is looked up only for a positive user number.
        var ad = kullaniciNo > 0 ? (await LogoSql.KullanicilarAsync(con, ct)).GetValueOrDefault(kullaniciNo, "") : "";
        var uyarilar = new List<Uyari>();
        int geri = 0, atlanan = 0;
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
        // Newest first, so several writes to one row unwind in order.
        foreach (var y in kayitlar.Reverse())
        {
            // A table that no longer exists is treated the same as a missing row.
            var mevcut = tablolar.Contains(y.Tablo) ? await LogoSql.SatirAsync(con, tx, y.Tablo, y.CrType, y.DateInt, ct) : null;
            double[] yazilan = [y.Rates1, y.Rates2, y.Rates3, y.Rates4];
            // A different row reference at the same key means the written row is gone or was
            // replaced, so it is skipped.
            if (mevcut is null || mevcut.Lref != y.LogoRef)
            {
                uyarilar.Add(new Uyari($"{y.Tablo} {y.Kod} {LogoDate.FromInt(y.DateInt):dd.MM.yyyy}: satır Logo'da yok; atlandı."));
                atlanan++;
                continue;
            }
            // A row changed in Logo after our write is left alone.
            if (!Ayni(mevcut.Rates, yazilan))
            {
                uyarilar.Add(new Uyari($"{y.Tablo} {y.Kod} {LogoDate.FromInt(y.DateInt):dd.MM.yyyy}: yazımdan sonra değiştirilmiş; atlandı."));
                atlanan++;
                continue;
            }
            // An insert is undone by deleting the row. An update is undone by restoring the prior
            // rates, using 0 for missing ones and the current date and approval fields where no
            // prior value was recorded.
            if (y.Islem == LogoYazimIslem.Insert)
                await LogoSql.SilAsync(con, tx, y.Tablo, y.LogoRef, ct);
            else
                await LogoSql.GuncelleAsync(con, tx, y.Tablo, y.LogoRef,
                    [y.OncekiRates1 ?? 0, y.OncekiRates2 ?? 0, y.OncekiRates3 ?? 0, y.OncekiRates4 ?? 0],
                    y.OncekiEdate ?? mevcut.Edate, y.OncekiApprove ?? mevcut.Approve, y.OncekiApproveDate ?? mevcut.ApproveDate, ct);
            // The undo's history entry follows the same conditions as a write's: a chosen user, a
            // known TABLEID and an existing history table.
            if (kullaniciNo > 0 && LogoGecmis.TabloId(y.Tablo, _tabloIdHaritasi) is { } id && tablolar.Contains(LogoGecmis.Tablo))
                await LogoSql.GecmisEkleAsync(con, tx, new LogoDefterIsi(id, y.LogoRef, LogoDefterIslemi.GeriAlma,
                    LogoGecmis.Degerler(y), DateTime.Now), kullaniciNo, ad, ct);
            geri++;
        }
        await tx.CommitAsync(ct);
        _log.LogWarning("Logo yazımı geri alındı: {Geri} geri alındı, {Atlanan} atlandı (kullanıcı {K})", geri, atlanan, kullaniciNo);
        foreach (var u in uyarilar) _log.LogWarning("Geri alma: {Uyari}", u.Metin);
        return new LogoGeriAlmaSonucu(geri, atlanan, uyarilar);
    }

    public async Task<LogoDefterSonucu> DefterTamamlaAsync(IReadOnlyList<LogoDefterIsi> isler, int kullaniciNo, CancellationToken ct)
    {
        // An empty job list returns without connecting; with no user chosen, every job is counted
        // as skipped.
        if (isler.Count == 0) return LogoDefterSonucu.Bos;
        if (kullaniciNo <= 0) return new LogoDefterSonucu(0, isler.Count, ["Logo kullanıcısı seçilmedi; geçmiş yazılmadı."]);
        await using var con = await LogoSql.AcAsync(_cs, ct);
        // Without the history table, all jobs are reported as skipped and nothing is opened for
        // writing.
        if (!(await LogoSql.TablolarAsync(con, ct)).Contains(LogoGecmis.Tablo))
            return new LogoDefterSonucu(0, isler.Count, [$"{LogoGecmis.Tablo} tablosu yok; geçmiş yazılmadı."]);
        var ad = (await LogoSql.KullanicilarAsync(con, ct)).GetValueOrDefault(kullaniciNo, "");
        int yazilan = 0, atlanan = 0;
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
        foreach (var i in isler)
        {
            // An entry already in the history (same table, row and operation text) is not repeated.
            if (await LogoSql.GecmisVarAsync(con, tx, i, ct)) { atlanan++; continue; }
            // The check and the insert share the transaction, so a job repeated within the same
            // list is also caught by the existence check.
            await LogoSql.GecmisEkleAsync(con, tx, i, kullaniciNo, ad, ct);
            yazilan++;
        }
        await tx.CommitAsync(ct);
        _log.LogInformation("Logo geçmişi tamamlandı: {Yazilan} yazıldı, {Atlanan} atlandı (kullanıcı {K})", yazilan, atlanan, kullaniciNo);
        return new LogoDefterSonucu(yazilan, atlanan, Array.Empty<string>());
    }

    public async Task<LogoKontrolSonucu> KontrolAsync(DateOnly hedefTarih, IReadOnlyList<string> kodlar,
        IReadOnlyList<int> firmaNolari, bool dailyKontrol, CancellationToken ct)
    {
        await using var con = await LogoSql.AcAsync(_cs, ct);
        var tablolar = await LogoSql.TablolarAsync(con, ct);
        var sozluk = await LogoSql.SozlukAsync(con, ct);
        var firmalar = await LogoSql.FirmalarAsync(con, ct);
        var tarih = LogoDate.ToInt(hedefTarih);
        // Undefined codes cannot be looked up, so they are reported per table as undefined and
        // never counted as missing.
        var tanimsiz = kodlar.Where(k => sozluk.Tur(k) is null).ToList();
        var uyarilar = new List<Uyari>();
        var sonuc = new List<LogoKontrolTablo>();
        var nolar = firmaNolari.Distinct().ToList();
        // Inserting 0 at the front makes the general table the first result.
        if (dailyKontrol) nolar.Insert(0, 0);
        foreach (var nr in nolar)
        {
            var tablo = Tablo(nr);
            // An unknown company number gets an empty name.
            var ad = nr == 0 ? "Genel" : firmalar.GetValueOrDefault(nr, "");
            var eksik = new List<string>();
            if (!tablolar.Contains(tablo))
            {
                uyarilar.Add(new Uyari($"{tablo} tablosu yok."));
                // A missing table counts every defined code as missing.
                eksik.AddRange(kodlar.Except(tanimsiz));
            }
            else
            {
                foreach (var kod in kodlar.Except(tanimsiz))
                {
                    // The read uses no transaction; the non-null assertion holds because undefined
                    // codes were excluded above.
                    var s = await LogoSql.SatirAsync(con, null, tablo, sozluk.Tur(kod)!.Value, tarih, ct);
                    // A row counts as missing when absent or when all four rates are zero; [0, 0,
                    // 35.2, 0] counts as present.
                    if (s is null || s.Rates.All(r => r == 0)) eksik.Add(kod);
                }
            }
            sonuc.Add(new LogoKontrolTablo(nr, ad, tablo, kodlar, eksik, tanimsiz));
        }
        var kontrol = new LogoKontrolSonucu(hedefTarih, sonuc, uyarilar);
        _log.LogInformation("Logo kontrolü {Tarih:yyyy-MM-dd}: {Tablo} tablo, eksik {Eksik}", hedefTarih, sonuc.Count, kontrol.EksikSayisi);
        return kontrol;
    }

    /// <summary>
    /// Pairs are compared over their common length; 35.12345670 and 35.12345675 differ by 5e-8,
    /// which is within Esik, so they are the same.
    /// </summary>
    internal static bool Ayni(IReadOnlyList<double> a, IReadOnlyList<double> b)
        => a.Zip(b).All(p => Math.Abs(p.First - p.Second) <= Esik);

    /// <summary>
    /// Prior fields are null when there is no prior row, as with inserts; GeriAlAsync reads these
    /// fields back when it restores or skips.
    /// </summary>
    private static LogoYazimKaydi Kayit(int nr, string tablo, LogoYazimIslem islem, int lref, int tarih, int tur,
        string kod, double[] r, LogoSql.KurSatir? once)
        => new(nr, tablo, islem, lref, tarih, tur, kod, r[0], r[1], r[2], r[3],
            once?.Rates[0], once?.Rates[1], once?.Rates[2], once?.Rates[3], once?.Edate, once?.Approve, once?.ApproveDate);
}
