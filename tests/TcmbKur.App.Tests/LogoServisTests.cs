/*
 * Tests the Logo screen services against one in-process SQL Server shared through the
 * LogoServisSunucusu class fixture. Each test's constructor loads a fresh copy of the Logo sample
 * and a fresh TK_ archive database with its schema, both under a random suffix, so tests do not
 * see each other's rows. CalismaAsync sets up the common state: an archived run and its writes.
 * The view, undo, back-fill and TABLEID-learning tests work from that state. SabitAyar gives every
 * service the same fixed settings.
 */
using Erp.Tcmb;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SqlServerStandIn;
using TcmbKur.App.Services;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Tests;

/// <summary>
/// Returns the same KurAyarlari instance on every Oku call.
/// </summary>
file sealed class SabitAyar(KurAyarlari a) : IKurAyarSaglayici
{
    public KurAyarlari Oku() => a;
}

/// <summary>Testlerin paylaştığı SQL Server stand-in'i.</summary>
public sealed class LogoServisSunucusu : IDisposable
{
    /// <summary>
    /// Lives as long as the fixture and holds the server files and the TABLEID depot folders the
    /// tests create.
    /// </summary>
    public readonly string Klasor = Directory.CreateTempSubdirectory("logo-servis-").FullName;
    public TdsSunucu Sunucu { get; }
    public LogoServisSunucusu() => Sunucu = new TdsSunucu(Klasor, "sa", "Logo.Test1", 0);

    public void Dispose()
    {
        // Pooled connections are dropped before the shared server is disposed.
        SqlConnection.ClearAllPools();
        Sunucu.Dispose();
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}

/// <summary>Logo ekranlarının servisleri: kıyas, geri alma, geçmiş tamamlama ve TABLEID öğrenme; arşiv ve Logo örneği stand-in'de.</summary>
public sealed class LogoServisTests : IClassFixture<LogoServisSunucusu>
{
    /// <summary>
    /// Every write and read below uses this one day as both start and end.
    /// </summary>
    private static readonly DateOnly Gun = new(2024, 3, 15);
    private readonly LogoServisSunucusu _s;
    private readonly string _logo;
    private readonly KurArsivRepository _arsiv;
    private readonly IKurAyarSaglayici _ayar;
    /// <summary>
    /// One writer factory, used by CalismaAsync and passed to the undo and back-fill services.
    /// </summary>
    private static readonly LogoWriterFactory Yazici = cs => new LogoExchangeWriter(cs, null);

    public LogoServisTests(LogoServisSunucusu s)
    {
        _s = s;
        // Eight hex characters of a new GUID keep this test's LOGO_ and TK_ databases apart on the
        // shared server.
        var ek = Guid.NewGuid().ToString("N")[..8];
        s.Sunucu.Yukle("LOGO_" + ek, OrnekDosya());
        _logo = s.Sunucu.BaglantiDizesi("LOGO_" + ek);
        // The archive database is created through the server-level connection string, then its
        // schema is created inside it.
        new SqlHelper(new DbOptions(s.Sunucu.BaglantiDizesi())).Execute($"CREATE DATABASE [TK_{ek}]");
        var sql = new SqlHelper(new DbOptions(s.Sunucu.BaglantiDizesi("TK_" + ek)));
        new SchemaInitializer(sql).EnsureCreated();
        _arsiv = new KurArsivRepository(sql);
        // Only firm 1 is configured, with Logo user number 1.
        _ayar = new SabitAyar(new KurAyarlari { LogoConnectionString = _logo, FirmaNolari = [1], LogoKullaniciNo = 1 });
    }

    /// <summary>
    /// Learning is switched by the string under AnahtarAcik, so one depot can be paired with
    /// learning on or off.
    /// </summary>
    private LogoTabloIdOgrenmeService Ogrenme(LogoTabloIdDeposu depo, string acik) => new(_ayar, cs => new LogoKurOkuyucu(cs, null), depo,
        new ConfigurationBuilder().AddInMemoryCollection([new(LogoTabloIdOgrenmeService.AnahtarAcik, acik)]).Build(),
        NullLogger<LogoTabloIdOgrenmeService>.Instance);

    private LogoDefterTamamlamaService Tamamlama(LogoTabloIdOgrenmeService ogrenme)
        => new(_arsiv, _ayar, Yazici, ogrenme, NullLogger<LogoDefterTamamlamaService>.Instance);

    private static string OrnekDosya()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Path.Combine(d.FullName, "stubs", "SqlServer", "logo-ornek.sql") is var f && File.Exists(f)) return f;
        throw new FileNotFoundException("logo-ornek.sql");
    }

    /// <summary>Bir kur çalışması: USD firma 1'e ve genel tabloya yazılır, yazımlar arşive girer.</summary>
    private async Task<(Guid Id, LogoYazimSonucu Yazim)> CalismaAsync()
    {
        var id = _arsiv.CalismaBaslat(new KurCalismaIstegi(Gun, KurCalismaTetik.Elle, "op"));
        // Writes one USD row for Gun to firm 1.
        var y = await Yazici(_logo).YazAsync(new LogoYazimIstegi(Gun, [new LogoKurSatiri("USD", 32, 32.1, 31.9, 32.2)], [1],
            true, false, true), default);
        // The writes' records are saved against the run; the undo and back-fill services later
        // read them from the archive.
        _arsiv.YazimKaydet(id, y.Kayitlar);
        return (id, y);
    }

    [Theory]
    [InlineData("ayar", 1)]
    [InlineData("genel", 0)]
    public async Task Gorunum_kapsamdaki_tabloyu_arsivle_kiyaslar(string secim, int firma)
    {
        await CalismaAsync();
        // The other rates are derived from da: +0.1, -0.1 and +0.2.
        TcmbRate Kur(string kod, decimal da) => new(kod, kod, kod, 1, da, da + 0.1m, da - 0.1m, da + 0.2m, 0);
        // The bulletin is stored under the day before Gun, with USD and EUR. USD was written by
        // CalismaAsync and EUR was not.
        _arsiv.BultenKaydet(new TcmbFetchResult(new TcmbBulletin(Gun.AddDays(-1), "2024/52", [Kur("USD", 32m), Kur("EUR", 35m)]), "<x/>", "url"));
        var servis = new LogoKurGorunumService(_arsiv, _ayar, cs => new LogoKurOkuyucu(cs, null), NullLogger<LogoKurGorunumService>.Instance);

        // ayar resolves to the configured firm 1 and genel to firm 0. Either way, exactly one
        // table is compared.
        var g = await servis.YukleAsync(Gun, Gun, LogoKurKapsam.Coz(secim, OrtakTabloSecimi.Otomatik));

        Assert.Equal([firma], g.Tablolar.Select(t => t.FirmNr));
        Assert.Equal([("EUR", LogoKurDurum.Yazilmamis), ("USD", LogoKurDurum.Yazilmis)], g.Satirlar.Select(x => (x.Kod, x.Durum)));
        // Two codes in total; EUR is the one counted as a problem.
        Assert.Equal((2, 1), (g.Ozet.Toplam, g.Ozet.Sorunlu));
        // Lists the firms in the Logo sample, 1 and 3, not just the configured firm 1.
        Assert.Equal([1, 3], (await servis.FirmalarAsync()).Select(t => t.FirmNr));
    }

    [Fact]
    public async Task Geri_alma_calismanin_yazimlarini_geri_alir_ve_isaretler()
    {
        var (id, _) = await CalismaAsync();
        var servis = new KurGeriAlmaService(_arsiv, _ayar, Yazici, NullLogger<KurGeriAlmaService>.Instance);

        // Both of the run's writes are undone and none is skipped.
        var s = await servis.GeriAlAsync(id, "op");

        Assert.Equal((2, 0), (s.GeriAlinan, s.Atlanan));
        Assert.True(_arsiv.CalismaGetir(id)!.GeriAlindi);
        var o = new LogoKurOkuyucu(_logo, null);
        // Reading every table for Gun afterwards finds no rows left.
        Assert.Empty(await o.OkuAsync(await o.TablolariListeleAsync(true, default), Gun, Gun, await o.SozlukOkuAsync(default), 10, default));
        // A second undo of the same, already marked run throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servis.GeriAlAsync(id, "op"));
    }

    [Fact]
    public async Task Gecmis_tamamlama_onizler_ve_bilinen_tablonun_gecmisini_yazar()
    {
        await CalismaAsync();
        // Empty TABLEID depot in a new folder, with learning off.
        var servis = Tamamlama(Ogrenme(new LogoTabloIdDeposu(Path.Combine(_s.Klasor, Guid.NewGuid().ToString("N"))), "false"));

        var (onizleme, isler) = servis.Onizle();
        // Of the run's two writes, one gets a back-fill job and one is skipped. The TABLEID test
        // shows the skipped one becoming a job once its id is learned.
        Assert.Equal((true, 1, 1), (onizleme.Yapilabilir, onizleme.Yazilabilir, onizleme.Atlanan));
        var sonuc = await servis.UygulaAsync(isler);

        Assert.Equal((1, 0), (sonuc.Yazilan, sonuc.Atlanan));
        var o = new LogoKurOkuyucu(_logo, null);
        var genel = (await o.TablolariListeleAsync(true, default)).Where(t => t.FirmNr == 0).ToList();
        var kayit = Assert.Single(await o.OkuAsync(genel, Gun, Gun, await o.SozlukOkuAsync(default), 10, default));
        // The general-table row now shows LOGO as its creator, with user number 1, the same as
        // LogoKullaniciNo in the settings.
        Assert.Equal(("LOGO", 1), (kayit.Denetim.Ekleyen, kayit.Denetim.EkleyenNo));
    }

    [Fact]
    public async Task TabloId_ogrenme_acikken_ogrenir_ve_kaydeder_kapaliyken_reddeder()
    {
        var (_, y) = await CalismaAsync();
        // The firm-1 write's LogoRef is the DATAREF that the inserted log row points at.
        var lref = y.Kayitlar.Single(k => k.FirmNr == 1).LogoRef;
        // The search start is one minute before now, earlier than the row inserted below.
        var baslangic = DateTime.Now.AddMinutes(-1);
        await using (var con = new SqlConnection(_logo))
        {
            await con.OpenAsync();
            // A DEFTERI row with TABLEID 420 for that DATAREF, stamped with the current date and
            // time; the learning service is expected to find it.
            await using var cmd = new SqlCommand("INSERT INTO DEFTERI (TABLEID, DATAREF, MODIFIEDBY, MODIFIEDDATE, MODIFIEDHOUR, MODIFIEDMIN, MODIFIEDSEC, USERNAME, MODIFTXT) "
                + "VALUES (420, @ref, 1, @gun, @s, @d, @sn, 'LOGO', '')", con);
            var an = DateTime.Now;
            foreach (var (ad, v) in new (string, object)[] { ("@ref", lref), ("@gun", an.Date), ("@s", an.Hour), ("@d", an.Minute), ("@sn", an.Second) })
                cmd.Parameters.AddWithValue(ad, v);
            await cmd.ExecuteNonQueryAsync();
        }
        var depo = new LogoTabloIdDeposu(Path.Combine(_s.Klasor, Guid.NewGuid().ToString("N")));
        // Every service built here shares one depot and differs only in the learning switch.
        LogoTabloIdOgrenmeService Servis(string acik) => Ogrenme(depo, acik);

        var sonuc = await Servis("true").OgrenAsync("LG_EXCHANGE_001", lref, baslangic);
        Assert.Equal(LogoTabloIdOgrenmeDurumu.Ogrenildi, sonuc.Durum);
        // Kaydet stores the proof's table-to-id pair, which Harita reads back.
        Servis("true").Kaydet(sonuc.Kanit!);

        Assert.Equal(420, depo.Harita()["LG_EXCHANGE_001"]);
        // The learned id gives the firm table's write a back-fill job, but only while learning is on.
        var (onizleme, isler) = Tamamlama(Servis("true")).Onizle();
        // With 420 known and learning on, both writes become jobs and none is skipped. The
        // firm-table job carries TABLEID 420 and the run's DATAREF.
        Assert.Equal((2, 0), (onizleme.Yazilabilir, onizleme.Atlanan));
        Assert.Contains(isler, i => (i.TabloId, i.DataRef) == (420, lref));
        // With learning off, only one job remains even though the depot still holds 420.
        Assert.Equal(1, Tamamlama(Servis("false")).Onizle().Onizleme.Yazilabilir);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Servis("false").OgrenAsync("LG_EXCHANGE_001", lref, baslangic));
    }
}
