using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using TcmbKur.Core.Data;
using TcmbKur.Core.Logo;

namespace TcmbKur.Core.Tests;

/// <summary>Uygulama veritabanı ve Logo keşfi, projenin kendi sınıflarıyla SQL Server stand-in'i üzerinde.</summary>
public sealed class SqlStandInTests : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("sqlstandin-").FullName;
    private readonly TdsSunucu _sunucu;
    private readonly SqlHelper _sql;

    public SqlStandInTests()
    {
        _sunucu = new TdsSunucu(_klasor, "sa", "Uygulama.Parola1");
        var master = new SqlHelper(new DbOptions(_sunucu.BaglantiDizesi()));
        // Program.CreateDatabaseIfPossible'ın gönderdiği deyim, iki kez: ikincisi bir şey yapmaz.
        for (int i = 0; i < 2; i++) master.Execute("IF DB_ID(N'TCMBKUR') IS NULL CREATE DATABASE [TCMBKUR]");
        _sql = new SqlHelper(new DbOptions(_sunucu.BaglantiDizesi("TCMBKUR")));
        new SchemaInitializer(_sql).EnsureCreated();
    }

    public void Dispose()
    {
        // Pooled connections are cleared before the server they point at is disposed.
        SqlConnection.ClearAllPools();
        _sunucu.Dispose();
        // A leftover folder lock must not fail the run, so IOException is ignored.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    [Fact]
    public void Hatali_deyim_SqlException_verir()
    {
        var h = Assert.Throws<SqlException>(() => _sql.Execute("UPDATE dbo.TCMBKUR_Yok SET A = 1"));
        // 208 is SQL Server's invalid object name error.
        Assert.Equal(208, h.Number);
    }

    [Fact]
    public async Task Logo_kesfi_ornek_veritabanini_firma_ve_kur_tablosu_sayisiyla_bulur()
    {
        _sunucu.Yukle("LOGO_DB", CoreVeriSunucusu.OrnekDosya());
        // The connection names TCMBKUR, yet LOGO_DB is expected, so discovery looks beyond its own
        // database.
        var adaylar = await LogoDbDiscovery.BulAsync(_sunucu.BaglantiDizesi("TCMBKUR"), CancellationToken.None);
        Assert.Equal([new LogoDbAdayi("LOGO_DB", 3, 2)], adaylar);
    }
}
