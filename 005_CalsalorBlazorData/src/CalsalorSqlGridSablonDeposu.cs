/*
 * Stores each user's grid view templates per screen in a SQL Server table whose name is built from
 * a checked prefix. Each public method first resolves the session user and then opens a connection
 * through AcAsync. AcAsync makes sure the table and its unique name index exist once per
 * connection string and table pair. Every statement comes from Komut, so it is filtered by the
 * user and screen parameters. Saving with the default flag, and setting a default, run in a
 * transaction that clears the earlier default before marking the new row. Unique names per user
 * and screen are enforced by the index, not by code.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Data;

/// <summary>Görünüm şablonu deposunun SQL Server'daki karşılığı — tamamı tek tipli.
/// Yalnız çağıranın kendi kaydı: Kullanıcı ve Ekran bağlamdan gelir. Önek bir yönetim
/// kararı ve denetlenerek tabloya yerleşir.</summary>
public sealed partial class CalsalorSqlGridSablonDeposu : ICalsalorGridSablonDeposu
{
    private readonly Func<string> _baglanti;
    private readonly Func<CancellationToken, ValueTask<string?>> _kullanici;
    private readonly string _tablo;
    /// <summary>
    /// Static, so it is shared by every instance: each connection-string-and-table key maps to one
    /// setup task, and concurrent openers await that same task instead of running setup again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Kurulumlar = new();

    /// <param name="baglanti">Her kullanımda bağlantıyı bir kez çözen fabrika.</param>
    /// <param name="onek">Paketin table prefix'i (büyük harf, ör. "CALSALOR").</param>
    /// <param name="kullanici">Oturumun kullanıcı anahtarı; anonimde boş.</param>
    public CalsalorSqlGridSablonDeposu(Func<string> baglanti, string onek, Func<CancellationToken, ValueTask<string?>> kullanici)
    {
        ArgumentNullException.ThrowIfNull(baglanti);
        ArgumentNullException.ThrowIfNull(kullanici);
        _baglanti = baglanti;
        _kullanici = kullanici;
        // An invalid prefix throws ArgumentException here, before the instance can be used.
        _tablo = TabloAdi(onek);
    }

    /// <summary>Önekten tablo adı — denetlenen dize tabloya yerleşir.</summary>
    public static string TabloAdi(string onek)
    {
        // Example: "CALSALOR" and "A_1" pass, while "calsalor", "1ABC" or a 31-character prefix
        // throw.
        if (onek is null || !OnekDeseni().IsMatch(onek))
        {
            throw new ArgumentException(
                "Önek büyük harfle başlamalı ve yalnız A-Z, 0-9, _ içermeli (en çok 30).", nameof(onek));
        }
        // Example: prefix "CALSALOR" gives table CALSALOR_GRID_SABLON; the pattern caps the prefix
        // at 30 characters, so the name stays at most 42.
        return onek + "_GRID_SABLON";
    }

    /// <summary>
    /// The pattern keeps brackets, quotes and spaces out of the prefix before it is interpolated
    /// into the table, constraint and index names.
    /// </summary>
    [GeneratedRegex("^[A-Z][A-Z0-9_]{0,29}$", RegexOptions.CultureInvariant)]
    private static partial Regex OnekDeseni();

    public async Task<IReadOnlyList<CalsalorGridSablon>> ListeleAsync(string ekran, CancellationToken ct = default)
    {
        var kul = await _kullanici(ct);
        // An anonymous or unresolved user gets an empty list and no error, and no connection or
        // setup is attempted; the write methods throw through KullaniciGerekAsync instead.
        if (string.IsNullOrWhiteSpace(kul))
        {
            return Array.Empty<CalsalorGridSablon>();
        }
        await using var cn = await AcAsync(ct);
        await using var cmd = Komut(cn,
            $"SELECT Id, Ad, VarsayilanMi, DurumJson, Guncellendi FROM dbo.[{_tablo}]\r\n" +
            "WHERE KullaniciId=@k AND EkranKodu=@e ORDER BY Ad", kul, ekran);
        var liste = new List<CalsalorGridSablon>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Ordinals follow the SELECT list: Id, name, default flag, JSON state, last update
            // time.
            liste.Add(new(r.GetInt64(0), r.GetString(1), r.GetBoolean(2), r.GetString(3), r.GetDateTimeOffset(4)));
        }
        return liste;
    }

    public async Task<CalsalorGridSablon> KaydetAsync(string ekran, string ad, string durumJson, bool varsayilan, CancellationToken ct = default)
    {
        // The user and the name are checked before the connection opens, so bad input never
        // triggers schema setup.
        var kul = await KullaniciGerekAsync(ct);
        ad = AdGerek(ad);
        await using var cn = await AcAsync(ct);
        // If anything throws before CommitAsync, disposing the uncommitted transaction rolls it
        // back, so the earlier default is not lost.
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(ct);
        // Varsayılanı tekil kılan filtreli indeks yok — kaydı
        // işaretlemeden önce öncekini indir, hepsi bir transaction'da.
        if (varsayilan)
        {
            await VarsayilaniTemizleAsync(cn, tx, kul, ekran, ct);
        }
        // Kilit yarışı: aynı bileşik anahtara eşzamanlı insert'e karşı HOLDLOCK.
        // Aynı adla ikinci kayıt eş kayıt hatası yerine güncellemeyle sonuçlanır.
        await using var cmd = Komut(cn,
            $"MERGE dbo.[{_tablo}] WITH (HOLDLOCK) AS h\r\n" +
            $"USING (SELECT @k AS KullaniciId, @e AS EkranKodu, @a AS Ad) AS s\r\n" +
            $"  ON h.KullaniciId=s.KullaniciId AND h.EkranKodu=s.EkranKodu AND h.Ad=s.Ad\r\n" +
            $"WHEN MATCHED THEN UPDATE SET DurumJson=@j, VarsayilanMi=CASE WHEN @v=1 THEN 1 ELSE h.VarsayilanMi END, Guncellendi=SYSDATETIMEOFFSET()\r\n" +
            $"WHEN NOT MATCHED THEN INSERT (KullaniciId, EkranKodu, Ad, VarsayilanMi, DurumJson)\r\n" +
            $"  VALUES (@k, @e, @a, @v, @j)\r\n" +
            $"OUTPUT inserted.Id, inserted.Ad, inserted.VarsayilanMi, inserted.DurumJson, inserted.Guncellendi;",
            kul, ekran, tx);
        // Komut already bound @k and @e. When a row with this name exists and @v is 0, the
        // existing default flag is kept, so resaving a default view without the flag leaves it the
        // default.
        cmd.Parameters.AddWithValue("@a", ad);
        // DurumJson is NOT NULL, so a null state is stored as an empty string.
        cmd.Parameters.AddWithValue("@j", durumJson ?? "");
        cmd.Parameters.AddWithValue("@v", varsayilan);
        CalsalorGridSablon sonuc;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // The MERGE either updates the single row allowed by the unique index or inserts one,
            // so OUTPUT yields one row to read.
            await r.ReadAsync(ct);
            sonuc = new CalsalorGridSablon(r.GetInt64(0), r.GetString(1), r.GetBoolean(2), r.GetString(3), r.GetDateTimeOffset(4));
        }
        // The reader block has already closed, which frees the connection for the commit.
        await tx.CommitAsync(ct);
        return sonuc;
    }

    public async Task YenidenAdlandirAsync(string ekran, long id, string yeniAd, CancellationToken ct = default)
    {
        var kul = await KullaniciGerekAsync(ct);
        yeniAd = AdGerek(yeniAd);
        await using var cn = await AcAsync(ct);
        try
        {
            await using var cmd = Komut(cn,
                $"UPDATE dbo.[{_tablo}] SET Ad=@a, Guncellendi=SYSDATETIMEOFFSET()\r\n" +
                "WHERE Id=@id AND KullaniciId=@k AND EkranKodu=@e", kul, ekran);
            cmd.Parameters.AddWithValue("@a", yeniAd);
            cmd.Parameters.AddWithValue("@id", id);
            // Zero affected rows, for example an id that belongs to another user or screen, passes
            // silently.
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number is 2601 or 2627) // UX_..._Ad benzersiz indeksi
        {
            // Numbers 2601 and 2627 are SQL Server duplicate-key errors, here meaning the new name
            // already exists for this user and screen.
            throw new CalsalorGridSablonAdCakismasi(yeniAd);
        }
    }

    public async Task VarsayilanYapAsync(string ekran, long? id, CancellationToken ct = default)
    {
        var kul = await KullaniciGerekAsync(ct);
        await using var cn = await AcAsync(ct);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(ct);
        await VarsayilaniTemizleAsync(cn, tx, kul, ekran, ct);
        // A null id only clears, leaving the screen with no default. An id that does not match the
        // caller's row ends the same way after commit.
        if (id is { } sec)
        {
            await using var cmd = Komut(cn,
                $"UPDATE dbo.[{_tablo}] SET VarsayilanMi=1 WHERE Id=@id AND KullaniciId=@k AND EkranKodu=@e", kul, ekran, tx);
            cmd.Parameters.AddWithValue("@id", sec);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task SilAsync(string ekran, long id, CancellationToken ct = default)
    {
        var kul = await KullaniciGerekAsync(ct);
        await using var cn = await AcAsync(ct);
        // Like renaming, a non-matching id deletes nothing and raises no error.
        await using var cmd = Komut(cn, $"DELETE dbo.[{_tablo}] WHERE Id=@id AND KullaniciId=@k AND EkranKodu=@e", kul, ekran);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task VarsayilaniTemizleAsync(SqlConnection cn, SqlTransaction tx, string kul, string ekran, CancellationToken ct)
    {
        // Clears only the caller's rows for this screen, inside the caller's transaction, so it
        // commits or rolls back together with the following update.
        await using var cmd = Komut(cn,
            $"UPDATE dbo.[{_tablo}] SET VarsayilanMi=0 WHERE KullaniciId=@k AND EkranKodu=@e AND VarsayilanMi=1",
            kul, ekran, tx);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Her sorgu aynı iki koşulla sınırlanır — başkasının şablonuna
    /// URL tahmini imkânı yok.</summary>
    private static SqlCommand Komut(SqlConnection cn, string sql, string kul, string ekran, SqlTransaction? tx = null)
    {
        var cmd = new SqlCommand(sql, cn, tx);
        cmd.Parameters.AddWithValue("@k", kul);
        // A null screen code is bound as an empty string, so such calls work on an empty screen
        // key.
        cmd.Parameters.AddWithValue("@e", ekran ?? "");
        return cmd;
    }

    /// <summary>
    /// The value returned by Dogrula is what gets stored; a null result becomes ArgumentException.
    /// </summary>
    private static string AdGerek(string? ad) =>
        CalsalorGridSablonAdi.Dogrula(ad) ?? throw new ArgumentException("Görünüm adı 1-100 karakter olmalı.", nameof(ad));

    private async Task<string> KullaniciGerekAsync(CancellationToken ct)
    {
        var kul = await _kullanici(ct);
        return !string.IsNullOrWhiteSpace(kul)
            ? kul
            : throw new InvalidOperationException("Görünüm şablonu için oturum kullanıcısı çözülemedi.");
    }

    private async Task<SqlConnection> AcAsync(CancellationToken ct)
    {
        // The factory is called once here, and that same string serves as both the connection and
        // the setup key.
        var cs = _baglanti();
        var cn = new SqlConnection(cs);
        await cn.OpenAsync(ct);
        // Tablo bağlantıya VE önekine özel — aynı sunucuda iki kurum yan yana.
        // Hatalı Task sözlükte kalmaz: kurulum bir kez atarsa sonraki açılış yeniden dener.
        var gorev = Kurulumlar.GetOrAdd(cs + "|" + _tablo, _ => SemaKurAsync(cs));
        try
        {
            // After a successful setup, later callers await an already completed task and continue
            // at once.
            await gorev;
        }
        catch
        {
            Kurulumlar.TryRemove(cs + "|" + _tablo, out _);
            // The caller never receives this connection, so it is disposed before the error is
            // rethrown.
            await cn.DisposeAsync();
            throw;
        }
        return cn;
    }

    private async Task SemaKurAsync(string cs)
    {
        // Default constraint adları tablodan türetilir — iki kurum aynı sunucuda
        // kurarken adlar çakışmaz.
        await using var cn = new SqlConnection(cs);
        // Setup opens its own connection without any caller's token, so one caller's cancellation
        // cannot cancel a setup that other callers are also awaiting.
        await cn.OpenAsync();
        // Both statements check for existence first, so a retry after a failed attempt creates
        // only what is missing. The CI_AS collation makes the unique index compare names
        // case-insensitively, so "Main" and "main" clash.
        await using var cmd = new SqlCommand(
            $"IF OBJECT_ID(N'dbo.[{_tablo}]', N'U') IS NULL\r\n" +
            $"CREATE TABLE dbo.[{_tablo}] (\r\n" +
            $"  Id BIGINT IDENTITY(1,1) NOT NULL CONSTRAINT [PK_{_tablo}] PRIMARY KEY,\r\n" +
            $"  KullaniciId NVARCHAR(128) COLLATE Latin1_General_CI_AS NOT NULL,\r\n" +
            $"  EkranKodu NVARCHAR(200) COLLATE Latin1_General_CI_AS NOT NULL,\r\n" +
            $"  Ad NVARCHAR(100) COLLATE Latin1_General_CI_AS NOT NULL,\r\n" +
            $"  VarsayilanMi BIT NOT NULL CONSTRAINT [DF_{_tablo}_Varsayilan] DEFAULT 0,\r\n" +
            $"  DurumJson NVARCHAR(MAX) NOT NULL,\r\n" +
            $"  PaylasimKapsami NVARCHAR(20) NOT NULL CONSTRAINT [DF_{_tablo}_Paylasim] DEFAULT N'KULLANICI',\r\n" +
            $"  Olusturuldu DATETIMEOFFSET NOT NULL CONSTRAINT [DF_{_tablo}_Olusturuldu] DEFAULT SYSDATETIMEOFFSET(),\r\n" +
            $"  Guncellendi DATETIMEOFFSET NOT NULL CONSTRAINT [DF_{_tablo}_Guncellendi] DEFAULT SYSDATETIMEOFFSET());\r\n" +
            $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_{_tablo}_Ad' AND object_id = OBJECT_ID(N'dbo.[{_tablo}]'))\r\n" +
            $"CREATE UNIQUE INDEX [UX_{_tablo}_Ad] ON dbo.[{_tablo}] (KullaniciId, EkranKodu, Ad);", cn);
        await cmd.ExecuteNonQueryAsync();
    }
}
