/*
 * Holds the SQL shared by the rate reader and writer. AcAsync opens a connection that the caller
 * owns. Komut builds a command with an optional transaction and named parameters. OkuAsync maps
 * each row through a callback and disposes the command and reader, and CalistirAsync runs
 * statements that return no rows. Int, Dbl, Str and Tarih turn NULL into 0, "" or null. Rate-table
 * statements put the table name in brackets and pass every value as a parameter. History
 * statements read and write DEFTERI, which keeps the time as a date column plus hour, minute and
 * second columns.
 */
using Microsoft.Data.SqlClient;

namespace TcmbKur.Core.Logo;

/// <summary>
/// Logo tablolarına giden SQL (yazıcı ve okuyucu ortak). Kur tablosu sütunları: LREF, DATE_
/// (Logo tarih int'i), CRTYPE, RATES1..4, EDATE, APPROVE, APPROVEDATE. Tablo adları yalnız
/// koddan (FirmaTablosu) ya da sys.tables'ta bulunan adlardan gelir; değerler parametredir.
/// </summary>
internal static class LogoSql
{
    /// <summary>
    /// One rate-table row as read for writing: LREF, the four rates, EDATE and approval fields.
    /// </summary>
    internal sealed record KurSatir(int Lref, double[] Rates, DateTime? Edate, short Approve, int ApproveDate);

    /// <summary>
    /// Column order must match the indexes 0–7 read in SatirAsync.
    /// </summary>
    private const string KurSutunlari = "LREF, RATES1, RATES2, RATES3, RATES4, EDATE, APPROVE, APPROVEDATE";

    internal static async Task<SqlConnection> AcAsync(string cs, CancellationToken ct)
    {
        var con = new SqlConnection(cs);
        // The connection is disposed when opening fails so it is not left open; on success,
        // disposing it is the caller's job.
        try { await con.OpenAsync(ct); }
        catch { await con.DisposeAsync(); throw; }
        return con;
    }

    private static SqlCommand Komut(SqlConnection con, SqlTransaction? tx, string sql, params (string Ad, object? Deger)[] p)
    {
        var cmd = new SqlCommand(sql, con, tx);
        // A null value is sent as DBNull.Value; AddWithValue infers the SQL type from the CLR
        // type.
        foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        return cmd;
    }

    private static async Task<List<T>> OkuAsync<T>(SqlCommand cmd, Func<SqlDataReader, T> satir, CancellationToken ct)
    {
        // The command is disposed even if the row callback throws.
        await using (cmd)
        {
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<T>();
            while (await rd.ReadAsync(ct)) liste.Add(satir(rd));
            return liste;
        }
    }

    private static async Task CalistirAsync(SqlCommand cmd, CancellationToken ct)
    {
        await using (cmd) await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Convert lets int, smallint, bigint or decimal columns be read alike; a value that does not
    /// fit in int throws.
    /// </summary>
    internal static int Int(SqlDataReader rd, int i) => rd.IsDBNull(i) ? 0 : Convert.ToInt32(rd.GetValue(i));
    internal static double Dbl(SqlDataReader rd, int i) => rd.IsDBNull(i) ? 0 : Convert.ToDouble(rd.GetValue(i));
    /// <summary>
    /// String values are trimmed of surrounding spaces.
    /// </summary>
    internal static string Str(SqlDataReader rd, int i) => rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i))!.Trim();
    internal static DateTime? Tarih(SqlDataReader rd, int i) => rd.IsDBNull(i) ? null : Convert.ToDateTime(rd.GetValue(i));

    /// <summary>
    /// Case-insensitive, so checks such as Contains(LogoGecmis.Tablo) ignore case.
    /// </summary>
    internal static async Task<HashSet<string>> TablolarAsync(SqlConnection con, CancellationToken ct)
        => new(await OkuAsync(Komut(con, null, "SELECT name FROM sys.tables"), rd => rd.GetString(0), ct),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Bağlantının girişi tabloda bu izne sahip mi (HAS_PERMS_BY_NAME = 1).</summary>
    internal static async Task<bool> IzinVarAsync(SqlConnection con, string tablo, string izin, CancellationToken ct)
        => (await OkuAsync(Komut(con, null, "SELECT HAS_PERMS_BY_NAME(@tablo, 'OBJECT', @izin)", ("@tablo", tablo), ("@izin", izin)),
            rd => Int(rd, 0), ct)).FirstOrDefault() == 1;

    /// <summary>
    /// NR 0 and below are excluded; DistinctBy keeps the first row per NR, and the sorted map
    /// returns firms in number order.
    /// </summary>
    internal static async Task<SortedDictionary<int, string>> FirmalarAsync(SqlConnection con, CancellationToken ct)
        => new((await OkuAsync(Komut(con, null, "SELECT NR, NAME FROM L_CAPIFIRM WHERE NR > 0 ORDER BY NR"),
            rd => (Nr: Int(rd, 0), Ad: Str(rd, 1)), ct)).DistinctBy(f => f.Nr).ToDictionary(f => f.Nr, f => f.Ad));

    /// <summary>
    /// The optional transaction lets this run inside a write.
    /// </summary>
    internal static async Task<SortedDictionary<int, string>> KullanicilarAsync(SqlConnection con, CancellationToken ct, SqlTransaction? tx = null)
        => new((await OkuAsync(Komut(con, tx, "SELECT NR, NAME FROM L_CAPIUSER ORDER BY NR"),
            rd => (Nr: Int(rd, 0), Ad: Str(rd, 1)), ct)).DistinctBy(k => k.Nr).ToDictionary(k => k.Nr, k => k.Ad));

    internal static async Task<LogoKurSozlugu> SozlukAsync(SqlConnection con, CancellationToken ct)
    {
        // Codes are uppercased and non-positive CURTYPE values are dropped.
        var satirlar = await OkuAsync(Komut(con, null, "SELECT CURTYPE, CURCODE FROM L_CURRENCYLIST WHERE CURTYPE > 0 ORDER BY CURTYPE"),
            rd => (Tur: Int(rd, 0), Kod: Str(rd, 1).ToUpperInvariant()), ct);
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Blank codes are skipped; if a code repeats, TryAdd keeps the lowest CURTYPE because rows
        // arrive in CURTYPE order.
        foreach (var (tur, kod) in satirlar) if (kod.Length > 0) d.TryAdd(kod, tur);
        return new LogoKurSozlugu(d);
    }

    /// <summary>
    /// Returns the row with the lowest LREF for that CRTYPE and date, or null if none exists.
    /// </summary>
    internal static async Task<KurSatir?> SatirAsync(SqlConnection con, SqlTransaction? tx, string tablo, int tur, int tarih, CancellationToken ct)
        => (await OkuAsync(Komut(con, tx, $"SELECT {KurSutunlari} FROM [{tablo}] WHERE CRTYPE = @tur AND DATE_ = @tarih ORDER BY LREF",
                ("@tur", tur), ("@tarih", tarih)),
            rd => new KurSatir(Int(rd, 0), [Dbl(rd, 1), Dbl(rd, 2), Dbl(rd, 3), Dbl(rd, 4)], Tarih(rd, 5),
                (short)Int(rd, 6), Int(rd, 7)), ct)).FirstOrDefault();

    /// <summary>
    /// LREF is not in the column list, so its value comes from the database.
    /// </summary>
    internal static Task EkleAsync(SqlConnection con, SqlTransaction tx, string tablo, int tur, int tarih, double[] r,
        DateTime edate, short onay, int onayTarih, CancellationToken ct)
        => CalistirAsync(Komut(con, tx,
            $"INSERT INTO [{tablo}] (DATE_, CRTYPE, RATES1, RATES2, RATES3, RATES4, EDATE, APPROVE, APPROVEDATE) "
            + "VALUES (@tarih, @tur, @r1, @r2, @r3, @r4, @edate, @onay, @onayTarih)",
            ("@tarih", tarih), ("@tur", tur), ("@r1", r[0]), ("@r2", r[1]), ("@r3", r[2]), ("@r4", r[3]),
            ("@edate", edate), ("@onay", onay), ("@onayTarih", onayTarih)), ct);

    /// <summary>
    /// Rows are matched by LREF only; DATE_ and CRTYPE are left unchanged.
    /// </summary>
    internal static Task GuncelleAsync(SqlConnection con, SqlTransaction tx, string tablo, int lref, double[] r,
        DateTime? edate, short onay, int onayTarih, CancellationToken ct)
        => CalistirAsync(Komut(con, tx,
            $"UPDATE [{tablo}] SET RATES1 = @r1, RATES2 = @r2, RATES3 = @r3, RATES4 = @r4, EDATE = @edate, "
            + "APPROVE = @onay, APPROVEDATE = @onayTarih WHERE LREF = @lref",
            ("@r1", r[0]), ("@r2", r[1]), ("@r3", r[2]), ("@r4", r[3]), ("@edate", edate),
            ("@onay", onay), ("@onayTarih", onayTarih), ("@lref", lref)), ct);

    internal static Task SilAsync(SqlConnection con, SqlTransaction tx, string tablo, int lref, CancellationToken ct)
        => CalistirAsync(Komut(con, tx, $"DELETE FROM [{tablo}] WHERE LREF = @lref", ("@lref", lref)), ct);

    /// <summary>Kur tablosunun satırları, yeniden eskiye; DATE_ aralığı kapalı uçlu.</summary>
    internal static Task<List<(int Lref, int Tarih, int Tur, double[] Rates, DateTime? Edate, bool Onayli)>> KurlarAsync(
        SqlConnection con, string tablo, int bas, int bit, CancellationToken ct)
        => OkuAsync(Komut(con, null,
                $"SELECT LREF, DATE_, CRTYPE, RATES1, RATES2, RATES3, RATES4, EDATE, APPROVE FROM [{tablo}] "
                + "WHERE DATE_ >= @bas AND DATE_ <= @bit ORDER BY DATE_ DESC, CRTYPE",
                ("@bas", bas), ("@bit", bit)),
            rd => (Int(rd, 0), Int(rd, 1), Int(rd, 2), new[] { Dbl(rd, 3), Dbl(rd, 4), Dbl(rd, 5), Dbl(rd, 6) }, Tarih(rd, 7), Int(rd, 8) != 0), ct);

    /// <summary>
    /// Column order must match the indexes read in Defter.
    /// </summary>
    private const string GecmisSutunlari =
        "LOGICALREF, TABLEID, DATAREF, MODIFIEDBY, MODIFIEDDATE, MODIFIEDHOUR, MODIFIEDMIN, MODIFIEDSEC, USERNAME, MODIFTXT";

    private static LogoDefterAdayi Defter(SqlDataReader rd)
    {
        var gun = Tarih(rd, 4);
        // Only the date part of MODIFIEDDATE is kept, and the hour, minute and second columns are
        // added to it. For example, hour 14, minute 5 and second 9 give that day at 14:05:09. A
        // NULL date gives null even when the time columns are set.
        var an = gun?.Date.AddHours(Int(rd, 5)).AddMinutes(Int(rd, 6)).AddSeconds(Int(rd, 7));
        // Field order: LOGICALREF → DefterSira, TABLEID, DATAREF, time, MODIFIEDBY → KullaniciNo,
        // USERNAME, MODIFTXT.
        return new LogoDefterAdayi(Int(rd, 0), Int(rd, 1), Int(rd, 2), an, Int(rd, 3), Str(rd, 8), Str(rd, 9));
    }

    /// <summary>Bir satırın (DATAREF) bütün geçmiş kayıtları, TABLEID ne olursa olsun.</summary>
    internal static Task<List<LogoDefterAdayi>> DefterSatirAsync(SqlConnection con, int lref, CancellationToken ct)
        => OkuAsync(Komut(con, null, $"SELECT {GecmisSutunlari} FROM {LogoGecmis.Tablo} WHERE DATAREF = @lref ORDER BY LOGICALREF",
            ("@lref", lref)), Defter, ct);

    /// <summary>Bir tablonun (TABLEID) bütün geçmiş kayıtları.</summary>
    internal static Task<List<LogoDefterAdayi>> DefterTabloAsync(SqlConnection con, int tabloId, CancellationToken ct)
        => OkuAsync(Komut(con, null, $"SELECT {GecmisSutunlari} FROM {LogoGecmis.Tablo} WHERE TABLEID = @id ORDER BY LOGICALREF",
            ("@id", tabloId)), Defter, ct);

    /// <summary>Aynı tablo, satır ve işlem metniyle (sonradan eki ne olursa olsun) geçmiş kaydı var mı.</summary>
    internal static async Task<bool> GecmisVarAsync(SqlConnection con, SqlTransaction tx, LogoDefterIsi i, CancellationToken ct)
        => (await OkuAsync(Komut(con, tx,
                $"SELECT COUNT(*) FROM {LogoGecmis.Tablo} WHERE TABLEID = @id AND DATAREF = @ref AND MODIFTXT LIKE @txt",
                ("@id", i.TabloId), ("@ref", i.DataRef), ("@txt", LogoGecmis.Aciklama(i with { Sonradan = null }) + "%")),
            rd => Int(rd, 0), ct)).FirstOrDefault() > 0;

    /// <summary>
    /// An is split into the date and whole hour, minute and second, so parts of a second are lost.
    /// MODIFTXT includes any "sonradan" suffix, while GecmisVarAsync matches the text without it as
    /// a LIKE prefix, so a row with a suffix still counts as existing.
    /// </summary>
    internal static Task GecmisEkleAsync(SqlConnection con, SqlTransaction tx, LogoDefterIsi i, int kullaniciNo, string ad, CancellationToken ct)
        => CalistirAsync(Komut(con, tx,
            $"INSERT INTO {LogoGecmis.Tablo} (TABLEID, DATAREF, MODIFIEDBY, MODIFIEDDATE, MODIFIEDHOUR, MODIFIEDMIN, MODIFIEDSEC, USERNAME, MODIFTXT) "
            + "VALUES (@id, @ref, @by, @gun, @saat, @dk, @sn, @ad, @txt)",
            ("@id", i.TabloId), ("@ref", i.DataRef), ("@by", kullaniciNo), ("@gun", i.An.Date),
            ("@saat", i.An.Hour), ("@dk", i.An.Minute), ("@sn", i.An.Second), ("@ad", ad), ("@txt", LogoGecmis.Aciklama(i))), ct);

    /// <summary>Sütun adı ve tipi (TOP 0 sorgusunun şemasından).</summary>
    internal static async Task<List<LogoSutun>> SutunlarAsync(SqlConnection con, string tablo, CancellationToken ct)
    {
        // WHERE 1 = 0 returns the column schema with no rows.
        await using var cmd = Komut(con, null, $"SELECT * FROM [{tablo}] WHERE 1 = 0");
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        // GetDataTypeName gives the SQL type name of each column, in table order.
        return Enumerable.Range(0, rd.FieldCount).Select(i => new LogoSutun(rd.GetName(i), rd.GetDataTypeName(i))).ToList();
    }

    /// <summary>Firma bayrağı sütunu (adı sys.tables/şemadan bulunmuş) firma firma.</summary>
    internal static Task<List<(int Nr, string Ad, bool? Bayrak)>> BayraklarAsync(SqlConnection con, string sutun, CancellationToken ct)
        => OkuAsync(Komut(con, null, $"SELECT NR, NAME, [{sutun}] FROM L_CAPIFIRM WHERE NR > 0 ORDER BY NR"),
            rd => (Int(rd, 0), Str(rd, 1), rd.IsDBNull(2) ? (bool?)null : Convert.ToInt32(rd.GetValue(2)) != 0), ct);
}
