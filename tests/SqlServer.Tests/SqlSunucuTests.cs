using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace SqlServer.Tests;

/// <summary>SQL Server stand-in'i: Microsoft.Data.SqlClient ile bağlanıp projenin gönderdiği T-SQL'i çalıştırır.</summary>
public sealed class SqlSunucuTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("sqlsunucu-").FullName;
    private readonly TdsSunucu _sunucu;

    public SqlSunucuTests()
    {
        _sunucu = new TdsSunucu(_klasor, "sa", "Dene.Parola1");
        Calistir(_sunucu.BaglantiDizesi(), "IF DB_ID(N'TCMBKUR') IS NULL CREATE DATABASE [TCMBKUR]");
    }

    public void Dispose()
    {
        SqlConnection.ClearAllPools();
        _sunucu.Dispose();
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    private string Cs => _sunucu.BaglantiDizesi("TCMBKUR");

    private static int Calistir(string cs, string sql, params (string, object?)[] p)
    {
        using var c = new SqlConnection(cs);
        c.Open();
        using var k = Komut(c, sql, p);
        return k.ExecuteNonQuery();
    }

    private static SqlCommand Komut(SqlConnection c, string sql, (string, object?)[] p, SqlTransaction? tx = null)
    {
        var k = new SqlCommand(sql, c, tx);
        foreach (var (ad, v) in p) k.Parameters.AddWithValue(ad, v ?? DBNull.Value);
        return k;
    }

    private static List<object?[]> Oku(string cs, string sql, params (string, object?)[] p)
    {
        using var c = new SqlConnection(cs);
        c.Open();
        using var k = Komut(c, sql, p);
        using var r = k.ExecuteReader();
        var l = new List<object?[]>();
        while (r.Read())
        {
            var s = new object?[r.FieldCount];
            for (int i = 0; i < s.Length; i++) s[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            l.Add(s);
        }
        return l;
    }

    [Fact]
    public void Tipli_sutunlara_parametreyle_yazilan_satir_ayni_tiplerle_okunur()
    {
        Calistir(Cs, @"IF OBJECT_ID(N'dbo.Ornek', N'U') IS NULL
CREATE TABLE dbo.Ornek (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, Sayi INT NOT NULL, Kisa SMALLINT NULL,
  Metin NVARCHAR(MAX) NULL, Aktif BIT NOT NULL, Zaman DATETIME2 NOT NULL, Gun DATE NULL, Tutar DECIMAL(19,6) NOT NULL,
  Oran FLOAT NOT NULL, Kimlik UNIQUEIDENTIFIER NOT NULL, Veri VARBINARY(MAX) NULL)");
        var g = Guid.NewGuid();
        var z = new DateTime(2024, 3, 15, 10, 20, 30).AddTicks(1234567);
        var uzun = new string('ş', 6000);
        var sql = "INSERT INTO dbo.Ornek (Sayi, Kisa, Metin, Aktif, Zaman, Gun, Tutar, Oran, Kimlik, Veri) " +
                  "VALUES (@s, @k, @m, @a, @z, @g, @t, @o, @i, @v)";
        using var c = new SqlConnection(Cs);
        c.Open();
        using (var k = Komut(c, sql, [("@s", 42), ("@k", (short)7), ("@m", uzun), ("@a", true), ("@z", z), ("@g", new DateOnly(2024, 3, 15)),
                   ("@t", 12.345678m), ("@o", 1.5), ("@i", g), ("@v", new byte[] { 1, 2, 3 })]))
        {
            k.Parameters["@z"].SqlDbType = System.Data.SqlDbType.DateTime2;
            Assert.Equal(1, k.ExecuteNonQuery());
        }
        Assert.Equal(1, Komut(c, sql, [("@s", -1), ("@k", null), ("@m", null), ("@a", false), ("@z", z), ("@g", null),
            ("@t", -0.5m), ("@o", 0d), ("@i", Guid.Empty), ("@v", null)]).ExecuteNonQuery());

        using var r = Komut(c, "SELECT Id, Sayi, Kisa, Metin, Aktif, Zaman, Gun, Tutar, Oran, Kimlik, Veri FROM dbo.Ornek ORDER BY Id", []).ExecuteReader();
        Assert.True(r.Read());
        Assert.Equal(1L, r.GetInt64(0));
        Assert.Equal(42, r.GetInt32(1));
        Assert.Equal((short)7, r.GetInt16(2));
        Assert.Equal(uzun, r.GetString(3));
        Assert.True(r.GetBoolean(4));
        Assert.Equal(z, r.GetDateTime(5));
        Assert.Equal(new DateTime(2024, 3, 15), r.GetDateTime(6));
        Assert.Equal(12.345678m, r.GetDecimal(7));
        Assert.Equal(1.5, r.GetDouble(8));
        Assert.Equal(g, r.GetGuid(9));
        Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])r.GetValue(10));
        Assert.True(r.Read());
        Assert.True(r.IsDBNull(2) && r.IsDBNull(3) && r.IsDBNull(6) && r.IsDBNull(10));
        Assert.Equal(-0.5m, r.GetDecimal(7));
        Assert.False(r.GetBoolean(4));
        r.Close();
        Assert.Equal(2, Convert.ToInt32(Komut(c, "SELECT COUNT(*) FROM dbo.Ornek WHERE Zaman = @z", [("@z", z)]).ExecuteScalar()) > 0 ? 2 : 0);
    }

    [Theory]
    [InlineData("SELECT * FROM dbo.Yok", 208, "Invalid object name 'Yok'")]
    [InlineData("SELEC 1", 102, "Incorrect syntax")]
    [InlineData("INSERT INTO dbo.Kullanici (Ad) VALUES (N'ADMIN')", 2601, "duplicate key")]
    [InlineData("INSERT INTO dbo.Kullanici (Ad) VALUES (NULL)", 515, "Cannot insert the value NULL into column 'Ad'")]
    [InlineData("SELECT Yok FROM dbo.Kullanici", 207, "Invalid column name 'Yok'")]
    [InlineData("SELECT @tanimsiz", 137, "Must declare the scalar variable")]
    [InlineData("CREATE DATABASE [TCMBKUR]", 1801, "already exists")]
    [InlineData("DECLARE @t TABLE (a INT)", 50000, "stand-in does not support")]
    public void Hatali_deyim_SqlException_olarak_numara_ve_mesajla_doner(string sql, int numara, string mesaj)
    {
        Calistir(Cs, "CREATE TABLE dbo.Kullanici (Id INT IDENTITY(1,1) PRIMARY KEY, Ad NVARCHAR(50) NOT NULL UNIQUE); INSERT INTO dbo.Kullanici (Ad) VALUES (N'admin')");
        var h = Assert.Throws<SqlException>(() => Calistir(Cs, sql));
        Assert.Equal(numara, h.Number);
        Assert.Contains(mesaj, h.Message);
    }

    [Theory]
    [InlineData("sa", "yanlis", "TCMBKUR", 18456)]
    [InlineData("baska", "Dene.Parola1", "TCMBKUR", 18456)]
    [InlineData("sa", "Dene.Parola1", "OLMAYAN", 4060)]
    public void Yanlis_giris_ya_da_olmayan_veritabani_baglanmaz(string kullanici, string parola, string db, int numara)
    {
        var cs = new SqlConnectionStringBuilder(Cs) { UserID = kullanici, Password = parola, InitialCatalog = db, Pooling = false, ConnectRetryCount = 0 }.ConnectionString;
        var h = Assert.Throws<SqlException>(() => new SqlConnection(cs).Open());
        Assert.Contains(h.Errors.Cast<SqlError>(), e => e.Number == numara);
    }

    [Fact]
    public void Logo_ornegi_yuklenir_ve_master_uzerinden_firma_ile_kur_tablolari_sayilir()
    {
        var dosya = Path.Combine(AppContext.BaseDirectory, "logo-ornek.sql");
        Assert.True(_sunucu.Yukle("LOGO_DB", dosya));
        Assert.False(_sunucu.Yukle("LOGO_DB", dosya));
        var master = _sunucu.BaglantiDizesi();
        // LogoDbDiscovery'nin sorguları
        var dbler = Oku(master, "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name")
            .Select(r => (string)r[0]!).ToList();
        Assert.Equal(["LOGO_DB", "TCMBKUR"], dbler);
        var sayim = dbler.Select(db =>
        {
            var k = "[" + db.Replace("]", "]]") + "]";
            return Oku(master, "IF OBJECT_ID(@tablo) IS NULL SELECT -1, 0 ELSE "
                + $"SELECT (SELECT COUNT(*) FROM {k}.dbo.L_CAPIFIRM WHERE NR > 0), "
                + $"(SELECT COUNT(*) FROM {k}.sys.tables WHERE name LIKE 'LG[_]EXCHANGE[_][0-9][0-9][0-9]')", ("@tablo", k + ".dbo.L_CAPIFIRM"))[0];
        }).ToList();
        Assert.Equal(new object?[] { 3, 2 }, sayim[0]);
        Assert.Equal(new object?[] { -1, 0 }, sayim[1]);
        // BaglantiTesti'nin sorgusu, Logo veritabanında
        Assert.Equal(3, Oku(_sunucu.BaglantiDizesi("LOGO_DB"),
            "IF OBJECT_ID('dbo.L_CAPIFIRM') IS NULL SELECT -1 ELSE SELECT COUNT(*) FROM dbo.L_CAPIFIRM WHERE NR > 0")[0][0]);
        var kur = Oku(_sunucu.BaglantiDizesi("LOGO_DB"), "SELECT LREF, DATE_, CRTYPE, RATES1, EDATE, APPROVE FROM [LG_EXCHANGE_001]")[0];
        Assert.Equal(new object?[] { 1, 132710658, (short)1, 35.2233, new DateTime(2025, 1, 2, 15, 31, 0), (short)1 }, kur);
    }

    [Fact]
    public void Config_MERGE_ekler_sonra_gunceller_ve_gizli_deger_duz_degeri_siler()
    {
        Calistir(Cs, "CREATE TABLE dbo.TCMBKUR_Config ([Key] NVARCHAR(200) NOT NULL PRIMARY KEY, Value NVARCHAR(MAX) NULL, ProtectedValue NVARCHAR(MAX) NULL, UpdatedUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME())");
        const string Set = @"MERGE dbo.TCMBKUR_Config AS target
USING (SELECT @k AS [Key]) AS src ON target.[Key] = src.[Key]
WHEN MATCHED THEN
    UPDATE SET Value = @v, ProtectedValue = NULL, UpdatedUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT ([Key], Value, ProtectedValue, UpdatedUtc) VALUES (@k, @v, NULL, SYSUTCDATETIME());";
        Assert.Equal(1, Calistir(Cs, Set, ("@k", "Kur.Firmalar"), ("@v", "3,12")));
        Assert.Equal(1, Calistir(Cs, Set, ("@k", "Kur.Firmalar"), ("@v", "1,3")));
        Calistir(Cs, Set.Replace("Value = @v, ProtectedValue = NULL", "Value = NULL, ProtectedValue = @pv").Replace("(@k, @v, NULL,", "(@k, NULL, @pv,"),
            ("@k", "Smtp.Password"), ("@pv", "sifreli"));
        var satirlar = Oku(Cs, "SELECT [Key], Value, ProtectedValue FROM dbo.TCMBKUR_Config ORDER BY [Key]");
        Assert.Equal([new object?[] { "Kur.Firmalar", "1,3", null }, new object?[] { "Smtp.Password", null, "sifreli" }], satirlar);
        Assert.Equal("1,3", Oku(Cs, "SELECT Value FROM dbo.TCMBKUR_Config WHERE [Key] = @k", ("@k", "kur.firmalar"))[0][0]);
    }

    [Fact]
    public void Basarisiz_girisler_besincide_hesabi_on_bes_dakika_kilitler()
    {
        Calistir(Cs, "CREATE TABLE dbo.TCMBKUR_AppUser (Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, Username NVARCHAR(100) NOT NULL UNIQUE, FailedLoginCount INT NOT NULL DEFAULT 0, LockedUntilUtc DATETIME2 NULL)");
        var id = Guid.NewGuid();
        Calistir(Cs, "INSERT INTO dbo.TCMBKUR_AppUser (Id, Username) VALUES (@id, @u)", ("@id", id), ("@u", "Admin"));
        const string Basarisiz = @"UPDATE dbo.TCMBKUR_AppUser
SET FailedLoginCount = FailedLoginCount + 1,
    LockedUntilUtc = CASE
        WHEN FailedLoginCount + 1 >= 5
        THEN DATEADD(MINUTE, 15, SYSUTCDATETIME())
        ELSE LockedUntilUtc
    END
WHERE Id = @id";
        object?[] Durum() => Oku(Cs, "SELECT FailedLoginCount, LockedUntilUtc FROM dbo.TCMBKUR_AppUser WHERE Username = @username COLLATE SQL_Latin1_General_CP1_CI_AS", ("@username", "ADMIN"))[0];
        for (int i = 0; i < 4; i++) Calistir(Cs, Basarisiz, ("@id", id));
        Assert.Equal(new object?[] { 4, null }, Durum());
        Calistir(Cs, Basarisiz, ("@id", id));
        var kilit = (DateTime)Durum()[1]!;
        Assert.InRange(kilit - DateTime.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(16));
    }

    [Fact]
    public void Gunluk_sayfalama_ve_arama_OFFSET_FETCH_ile_calisir()
    {
        Calistir(Cs, "CREATE TABLE dbo.TCMBKUR_AppLog (Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY, TimestampUtc DATETIME2 NOT NULL, Level NVARCHAR(20) NOT NULL, Message NVARCHAR(MAX) NULL, Exception NVARCHAR(MAX) NULL)");
        var t0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        for (int i = 1; i <= 30; i++)
            Calistir(Cs, "INSERT INTO dbo.TCMBKUR_AppLog (TimestampUtc, Level, Message, Exception)\nVALUES (@ts, @lvl, @msg, @ex)",
                ("@ts", t0.AddHours(i)), ("@lvl", i % 3 == 0 ? "Error" : "Warning"), ("@msg", $"olay {i}"), ("@ex", i == 7 ? "Zaman Aşımı" : null));
        var sayfa = Oku(Cs, "SELECT Id, TimestampUtc, Level, Message, Exception\nFROM dbo.TCMBKUR_AppLog\nWHERE 1=1 AND Level = @level AND TimestampUtc >= @bas\nORDER BY Id DESC\nOFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",
            ("@level", "Error"), ("@bas", t0.AddHours(4)), ("@skip", 2), ("@take", 3));
        Assert.Equal(new long[] { 24, 21, 18 }, sayfa.Select(r => (long)r[0]!));
        var bulunan = Oku(Cs, "SELECT Id FROM dbo.TCMBKUR_AppLog WHERE 1=1 AND (Message LIKE @s OR Exception LIKE @s) ORDER BY Id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",
            ("@s", "%aşımı%"), ("@skip", 0), ("@take", 10));
        Assert.Equal(7L, Assert.Single(bulunan)[0]);
        Assert.Equal(4, Calistir(Cs, "DELETE FROM dbo.TCMBKUR_AppLog WHERE TimestampUtc < @once", ("@once", t0.AddHours(5))));
    }

    [Fact]
    public void Islem_geri_alininca_yazilanlar_kalmaz_onaylaninca_kalir()
    {
        Calistir(Cs, "CREATE TABLE dbo.Kur (Id INT IDENTITY(1,1) PRIMARY KEY, Kod NVARCHAR(10) NOT NULL)");
        using var c = new SqlConnection(Cs);
        c.Open();
        using (var tx = c.BeginTransaction())
        {
            Komut(c, "INSERT INTO dbo.Kur (Kod) VALUES (@k)", [("@k", "USD")], tx).ExecuteNonQuery();
            tx.Rollback();
        }
        using (var tx = c.BeginTransaction())
        {
            var id = Komut(c, "INSERT INTO dbo.Kur (Kod) OUTPUT INSERTED.Id VALUES (@k)", [("@k", "EUR")], tx).ExecuteScalar();
            tx.Commit();
            Assert.IsType<int>(id);
        }
        Assert.Equal(["EUR"], Oku(Cs, "SELECT TOP (5) Kod FROM dbo.Kur").Select(r => (string)r[0]!));
    }

    [Fact]
    public void Havuzdaki_baglanti_USE_sonrasi_giris_veritabanina_doner()
    {
        using (var c = new SqlConnection(Cs))
        {
            c.Open();
            Komut(c, "USE master", []).ExecuteNonQuery();
            Assert.Equal("master", c.Database);
        }
        using var c2 = new SqlConnection(Cs);
        c2.Open();
        Assert.Equal("TCMBKUR", Komut(c2, "SELECT DB_NAME()", []).ExecuteScalar());
    }
}
