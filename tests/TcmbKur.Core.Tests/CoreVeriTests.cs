/*
 * Tests the core data layer against a TdsSunucu server shared through an xUnit class fixture. Each
 * test creates its own freshly named database with the schema installed, so tests never see each
 * other's rows. The tests cover rerunning the schema setup, plain and protected settings in
 * ConfigStore through RuntimeSettings, and KurArsivRepository: runs, bulletins, rate rows, writes,
 * mail records, error de-duplication, purging and control results. Bulten, Yazim and Ozet build
 * the fixed sample records these tests write and compare.
 */
using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using Erp.Tcmb;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Security;

namespace TcmbKur.Core.Tests;

/// <summary>SQL Server yerine geçen sunucu; her sınama kendi veritabanını açar.</summary>
public sealed class CoreVeriSunucusu : IDisposable
{
    private readonly string _klasor = Directory.CreateTempSubdirectory("coreveri-").FullName;
    public TdsSunucu Sunucu { get; }

    public CoreVeriSunucusu() => Sunucu = new TdsSunucu(_klasor, "sa", "Dene.Parola1");

    public void Dispose()
    {
        // Pools are cleared before the shared server stops, so no open connection outlives it.
        // IOException during folder removal is ignored.
        SqlConnection.ClearAllPools();
        Sunucu.Dispose();
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }

    private string Baglanti(string veritabani) => Sunucu.BaglantiDizesi(veritabani);

    /// <summary>
    /// The counter is shared by every test of the class. Interlocked keeps the number unique if
    /// tests run concurrently.
    /// </summary>
    private int _sayac;

    /// <summary>Boş bir veritabanı yaratıp şemayı kurar.</summary>
    public SqlHelper YeniVeritabani()
    {
        // The name is the prefix, the counter and a 32-digit GUID, cut to 40 characters. For
        // example, with counter 1 the part "TcmbKurSinama1_" is 15 characters, which leaves 25
        // GUID digits.
        var ad = $"TcmbKurSinama{Interlocked.Increment(ref _sayac)}_{Guid.NewGuid():N}"[..40];
        // The database is created over a master connection. The schema is then installed over a
        // connection to the new database.
        new SqlHelper(new DbOptions(Baglanti("master"))).Execute($"CREATE DATABASE [{ad}]");
        var sql = new SqlHelper(new DbOptions(Baglanti(ad)));
        new SchemaInitializer(sql).EnsureCreated();
        return sql;
    }

    /// <summary>Stand-in'in Logo örneği betiği.</summary>
    public static string OrnekDosya()
    {
        // Walks from the test binary folder up through each parent until
        // stubs/SqlServer/logo-ornek.sql exists. If the root is passed without a match, it throws
        // FileNotFoundException.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var f = Path.Combine(d.FullName, "stubs", "SqlServer", "logo-ornek.sql");
            if (File.Exists(f)) return f;
        }
        throw new FileNotFoundException("logo-ornek.sql");
    }
}

/// <summary>
/// xUnit builds one CoreVeriSunucusu for the whole class and passes it to every test instance
/// through the constructor.
/// </summary>
public class CoreVeriTests(CoreVeriSunucusu sunucu) : IClassFixture<CoreVeriSunucusu>
{
    /// <summary>
    /// These are the nine TCMBKUR_ tables the schema test expects. They are compared after sorting,
    /// so their order here does not matter.
    /// </summary>
    private static readonly string[] Tablolar =
    [
        "TCMBKUR_Config", "TCMBKUR_AppUser", "TCMBKUR_AppLog", "TCMBKUR_KurCalisma", "TCMBKUR_KurBulten",
        "TCMBKUR_KurSatir", "TCMBKUR_LogoYazim", "TCMBKUR_MailDefteri", "TCMBKUR_KurKontrol",
    ];

    /// <summary>
    /// Builds a bulletin with two rates: USD with unit 1 and JPY with unit 100. The raw XML holds
    /// only the date element in dd.MM.yyyy form, and the URL comes from TcmbUrl.ForDate.
    /// </summary>
    private static TcmbFetchResult Bulten(DateOnly tarih, string no) => new(
        new TcmbBulletin(tarih, no,
        [
            new TcmbRate("USD", "ABD DOLARI", "US DOLLAR", 1, 34.1234m, 34.2345m, 34.10m, 34.30m, 1m),
            new TcmbRate("JPY", "JAPON YENİ", "JAPENESE YEN", 100, 22.5m, 22.7m, 22.4m, 22.9m, 151.25m),
        ]),
        "<Tarih_Date Tarih=\"" + tarih.ToString("dd.MM.yyyy") + "\"/>", TcmbUrl.ForDate(tarih));

    /// <summary>
    /// Builds a LogoYazimKaydi for firm 3 with fixed current rates. When onceki is null, the four
    /// previous rates, the previous time, the short field and the previous reference are all null.
    /// Otherwise onceki fills all four previous rates.
    /// </summary>
    private static LogoYazimKaydi Yazim(LogoYazimIslem islem, int lref, double? onceki) => new(
        3, "LG_EXCHANGE_003", islem, lref, 132_776_207, 1, "USD", 34.1234, 34.2345, 34.1, 34.3,
        onceki, onceki, onceki, onceki, onceki is null ? null : new DateTime(2025, 3, 14, 15, 31, 0),
        onceki is null ? null : (short)1, onceki is null ? null : 132_776_206);

    /// <summary>
    /// Builds a run summary with a fixed bulletin and counts (2 rates, 1 firm, 1 inserted, 1
    /// updated, 0 skipped), which the archive test reads back unchanged.
    /// </summary>
    private static KurCalismaOzet Ozet(string? hata, KurTaniTuru? tani = null, params Uyari[] uyarilar) =>
        new(new DateOnly(2025, 3, 14), "2025/52", TcmbUrl.ForDate(new DateOnly(2025, 3, 14)), 2, 1, 1, 1, 0,
            uyarilar, hata, tani, 0);

    [Fact]
    public void Sema_kurulur_ve_yeniden_calistirilabilir()
    {
        var sql = sunucu.YeniVeritabani();
        // This row is written before the second EnsureCreated. Reading it back afterwards shows
        // that rerunning the schema keeps existing data and adds no extra tables.
        sql.Execute("INSERT INTO dbo.TCMBKUR_Config ([Key], Value, UpdatedUtc) VALUES (N'a', N'b', SYSUTCDATETIME())");
        new SchemaInitializer(sql).EnsureCreated();
        // [_] makes the underscore literal inside LIKE, so only names that really start with
        // TCMBKUR_ match.
        Assert.Equal(Tablolar.Order(), sql.Query("SELECT name FROM sys.tables WHERE name LIKE N'TCMBKUR[_]%'", r => r.GetString(0)).Order());
        Assert.Equal("b", sql.ExecuteScalar<string>("SELECT Value FROM dbo.TCMBKUR_Config WHERE [Key] = N'a'"));
    }

    [Fact]
    public void Ayarlar_duz_ve_korumali_olarak_gidip_gelir()
    {
        var depo = new ConfigStore(sunucu.YeniVeritabani());
        var ayar = new RuntimeSettings(depo, new OnekKoruyucu());
        ayar.SetString("Smtp.Host", "posta.firma.local");
        // Setting the same key twice keeps only the last value, and it stays one row.
        ayar.SetString("Smtp.Host", "posta2.firma.local");
        ayar.SetInt("Smtp.Port", 465);
        ayar.SetBool("Mail.Aktif", true);
        ayar.SetSecret("Smtp.Password", "gizli-ş");
        Assert.Equal("posta2.firma.local", ayar.GetString("Smtp.Host", ""));
        Assert.Equal(465, ayar.GetInt("Smtp.Port", 0));
        Assert.True(ayar.GetBool("Mail.Aktif", false));
        Assert.Equal((SirDurumu.Cozuldu, "gizli-ş"), (ayar.GetSecretDurum("Smtp.Password").Durum, ayar.GetSecret("Smtp.Password")));
        // Korunan değer düz metin olarak saklanmaz.
        Assert.Null(depo.Get("Smtp.Password"));
        Assert.StartsWith("k:", ayar.GetRaw("Smtp.Password"));
        // The four rows are Host, Port, Aktif and Password; the overwritten host did not add a
        // row.
        Assert.Equal(4, depo.GetAll().Count);

        // Düz değer korunanın yerine geçer; korunan da düzün yerine.
        ayar.SetString("Smtp.Password", "duz");
        Assert.Equal(SirDurumu.Yok, ayar.GetSecretDurum("Smtp.Password").Durum);
        // A protected value without the "k:" prefix cannot be decoded by OnekKoruyucu, and the
        // status reports it as Bozuk.
        depo.SetProtected("Smtp.Password", "baska-halka");
        Assert.True(ayar.GetSecretDurum("Smtp.Password").Bozuk);
        ayar.RemoveSecret("Smtp.Password");
        Assert.Equal(SirCozum.Yok, ayar.GetSecretDurum("Smtp.Password"));
        ayar.Remove("Smtp.Host");
        Assert.Equal("yok", ayar.GetString("Smtp.Host", "yok"));
    }

    [Fact]
    public void Calisma_bulten_yazim_ve_eposta_ile_arsivlenip_okunur()
    {
        var arsiv = new KurArsivRepository(sunucu.YeniVeritabani());
        var hedef = new DateOnly(2025, 3, 15);
        var bas = DateTime.UtcNow.AddSeconds(-1);
        // A new run reads back as "Suruyor" until CalismaBitir is called.
        var id = arsiv.CalismaBaslat(new KurCalismaIstegi(hedef, KurCalismaTetik.Zamanli, "zamanlayıcı"));
        Assert.Equal("Suruyor", arsiv.CalismaGetir(id)!.DurumAyrinti);

        arsiv.BultenKaydet(Bulten(new DateOnly(2025, 3, 13), "2025/51"));
        arsiv.BultenKaydet(Bulten(new DateOnly(2025, 3, 14), "2025/52"));
        // The same bulletin is saved twice. Only two bulletin dates and two latest rows are read
        // back later, so the repeat adds nothing.
        arsiv.BultenKaydet(Bulten(new DateOnly(2025, 3, 14), "2025/52"));
        // The update has LogoRef 0. With yalnizYapilanlar true, only the insert with 501 is
        // returned, and it is also the only ledger candidate.
        arsiv.YazimKaydet(id, [Yazim(LogoYazimIslem.Insert, 501, null), Yazim(LogoYazimIslem.Update, 0, 33.9)]);
        // Both warnings are stored, including the Ic-scoped one, joined by a newline in Uyarilar.
        arsiv.CalismaBitir(id, Ozet(null, null, new Uyari("Firma 5 bulunamadı"), new Uyari("Yerel not", UyariKapsami.Ic)));
        arsiv.MailDurumu(id, "Gönderildi", null);
        arsiv.MailKaydet(id, "a@firma.local", "TCMB Kurları", "Gönderildi", null);

        var c = arsiv.CalismaGetir(id)!;
        Assert.Equal((hedef, new DateOnly(2025, 3, 14), "2025/52", "Zamanli", "zamanlayıcı", "Tamam"),
            (c.HedefTarih, c.BultenTarihi, c.BultenNo, c.Tetik, c.Kullanici, c.DurumAyrinti));
        Assert.Equal((2, 1, 1, 1, 0), (c.KurSayisi, c.FirmaSayisi, c.Eklenen, c.Guncellenen, c.Atlanan));
        Assert.Equal(("Gönderildi", "Firma 5 bulunamadı\nYerel not"), (c.MailDurumu, c.Uyarilar));
        // The start time comes back with Kind Utc and within a second of the call.
        Assert.Equal(DateTimeKind.Utc, c.BaslangicUtc.Kind);
        Assert.InRange(c.BaslangicUtc, bas, DateTime.UtcNow.AddSeconds(1));
        Assert.NotNull(c.BitisUtc);
        Assert.Equal(id, arsiv.SonCalisma()!.Id);
        // The first argument acts as a lower bound on the start time and the second as an upper
        // bound. With the upper bound one second before the start, nothing is returned.
        Assert.Equal(id, Assert.Single(arsiv.CalismalariListele(bas, null, 2000)).Id);
        Assert.Empty(arsiv.CalismalariListele(null, bas, 2000));

        var yazimlar = arsiv.YazimlariGetir(id, false);
        Assert.Equal([Yazim(LogoYazimIslem.Insert, 501, null), Yazim(LogoYazimIslem.Update, 0, 33.9)], yazimlar);
        Assert.Equal(501, Assert.Single(arsiv.YazimlariGetir(id, yalnizYapilanlar: true)).LogoRef);
        var aday = Assert.Single(arsiv.DefterAdaylari());
        Assert.Equal((id, "zamanlayıcı", 501, (DateTime?)null), (aday.CalismaId, aday.Kullanici, aday.Yazim.LogoRef, aday.GeriAlindiUtc));

        // Bulletin dates are returned newest first.
        Assert.Equal(new[] { new DateOnly(2025, 3, 14), new DateOnly(2025, 3, 13) }, arsiv.BultenTarihleri(400));
        Assert.Equal(new[] { "JPY", "USD" }, arsiv.SonBultenSatirlari().Select(s => s.Kod));
        var satirlar = arsiv.SatirlariListele(new DateOnly(2025, 3, 13), new DateOnly(2025, 3, 13), 20000);
        // Index 1 is USD, so the rows of one date are ordered by code, with JPY first.
        Assert.Equal(new KurSatirKaydi(new DateOnly(2025, 3, 13), "USD", "ABD DOLARI", 1, 34.1234m, 34.2345m, 34.10m, 34.30m, 1m), satirlar[1]);
        // The last argument caps the row count: with 1, a single row comes back out of four.
        Assert.Single(arsiv.SatirlariListele(null, null, 1));

        var bulten = arsiv.BultenGetir(new DateOnly(2025, 3, 14))!;
        Assert.Equal(("2025/52", 2), (bulten.BultenNo, bulten.Kurlar.Count));
        // BirimeBol divides by the unit; for JPY, 22.5 / 100 gives 0.225.
        Assert.Equal(0.225m, bulten.Kurlar.Single(k => k.Kod == "JPY").BirimeBol().DovizAlis);
        Assert.Null(arsiv.BultenGetir(new DateOnly(2025, 3, 16)));

        // Marking a rollback sets DurumAyrinti to GeriAlindi and stores the user, the note and a
        // time. The ledger candidate remains and now carries GeriAlanKullanici.
        arsiv.GeriAlindiIsaretle(id, "admin", "Geri alınan 1, atlanan 0.");
        c = arsiv.CalismaGetir(id)!;
        Assert.Equal((true, "GeriAlindi", "admin", "Geri alınan 1, atlanan 0."),
            (c.GeriAlindi, c.DurumAyrinti, c.GeriAlanKullanici, c.GeriAlmaNotu));
        Assert.NotNull(c.GeriAlindiUtc);
        Assert.Equal("admin", Assert.Single(arsiv.DefterAdaylari()).GeriAlanKullanici);
        Assert.Equal((1, 0, 0, 1), arsiv.Sayaclar());
    }

    [Fact]
    public void Ayni_hedefin_ayni_hatasi_bir_kez_bildirilir()
    {
        var arsiv = new KurArsivRepository(sunucu.YeniVeritabani());
        var hedef = new DateOnly(2025, 3, 15);
        // Starts and finishes one run for the shared target with the given error and the
        // Erisilemedi diagnosis. Mail is recorded only when a status is given, and the status
        // "Hata" also stores an error text.
        Guid Calisma(string hata, string? mail)
        {
            var id = arsiv.CalismaBaslat(new KurCalismaIstegi(hedef, KurCalismaTetik.Zamanli, null));
            arsiv.CalismaBitir(id, Ozet(hata, KurTaniTuru.Erisilemedi));
            if (mail is not null) arsiv.MailKaydet(id, "a@firma.local", "k", mail, mail == "Hata" ? "smtp" : null);
            return id;
        }

        var ilk = Calisma("TCMB'ye erişilemedi", "Gönderildi");
        var gonderilemeyen = Calisma("Logo'ya bağlanılamadı", "Hata");
        var simdiki = Calisma("TCMB'ye erişilemedi", null);
        // True for the latest run because an earlier run with the same target and error had its
        // mail sent. It is false for that first run (no earlier run), for the error whose only
        // mail failed, for another day, and for a null error.
        Assert.True(arsiv.HataBildirildi(hedef, "TCMB'ye erişilemedi", simdiki));
        Assert.False(arsiv.HataBildirildi(hedef, "TCMB'ye erişilemedi", ilk));
        Assert.False(arsiv.HataBildirildi(hedef, "Logo'ya bağlanılamadı", simdiki));
        Assert.False(arsiv.HataBildirildi(hedef.AddDays(1), "TCMB'ye erişilemedi", simdiki));
        Assert.False(arsiv.HataBildirildi(hedef, null, simdiki));
        // A failed run reports its diagnosis name as DurumAyrinti.
        Assert.Equal("Erisilemedi", arsiv.CalismaGetir(gonderilemeyen)!.DurumAyrinti);
        Assert.Equal((3, 0, 3, 0), arsiv.Sayaclar());
    }

    [Fact]
    public void Temizleme_suren_calismayi_korur_yazim_ve_epostasini_siler()
    {
        var sql = sunucu.YeniVeritabani();
        var arsiv = new KurArsivRepository(sql);
        var biten = arsiv.CalismaBaslat(new KurCalismaIstegi(new DateOnly(2025, 3, 15), KurCalismaTetik.Elle, "op"));
        arsiv.YazimKaydet(biten, [Yazim(LogoYazimIslem.Insert, 7, null)]);
        arsiv.CalismaBitir(biten, Ozet(null));
        arsiv.MailKaydet(biten, "a@firma.local", "k", "Gönderildi", null);
        // This mail record has no run id, so it is not tied to any run and survives the run purge.
        arsiv.MailKaydet(null, "b@firma.local", "yeniden gönderim", "Gönderildi", null);
        var suren = arsiv.CalismaBaslat(new KurCalismaIstegi(new DateOnly(2025, 3, 16), KurCalismaTetik.Aralik, "op"));

        // With a cutoff a day back nothing qualifies, so both the count and the purge are zero.
        Assert.Equal((0, 0), arsiv.CalismaSayimi(DateTime.UtcNow.AddDays(-1)));
        Assert.Equal(0, arsiv.CalismalariTemizle(DateTime.UtcNow.AddDays(-1)));
        // With a cutoff a minute ahead the counts are (1, 1), both without a cutoff and with it.
        // The purge still removes only the finished run: the running one is kept, while the
        // finished run's writes and mail go with it.
        Assert.Equal((1, 1), arsiv.CalismaSayimi(DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal((1, 1), arsiv.CalismaSayimi(null));
        Assert.Equal(1, arsiv.CalismalariTemizle(DateTime.UtcNow.AddMinutes(1)));
        Assert.Null(arsiv.CalismaGetir(biten));
        Assert.Empty(arsiv.YazimlariGetir(biten, false));
        // The one remaining mail row is the record without a run id.
        Assert.Equal(1, sql.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.TCMBKUR_MailDefteri"));
        // TumCalismalariTemizle also skips a running run. Once that run is finished with an error,
        // it is removed and SonCalisma returns null.
        Assert.Equal(0, arsiv.TumCalismalariTemizle());
        Assert.Equal(suren, arsiv.SonCalisma()!.Id);

        arsiv.CalismaBitir(suren, Ozet("Logo hatası"));
        Assert.Equal(1, arsiv.TumCalismalariTemizle());
        Assert.Null(arsiv.SonCalisma());
    }

    [Fact]
    public void Kontrol_sonucu_arsivlenir_son_kontrol_okunur()
    {
        var arsiv = new KurArsivRepository(sunucu.YeniVeritabani());
        // SonKontrol returns null before any control result is saved.
        Assert.Null(arsiv.SonKontrol());
        var hedef = new DateOnly(2025, 3, 15);
        var eksik = new LogoKontrolSonucu(hedef,
            [new LogoKontrolTablo(3, "ACME", "LG_EXCHANGE_003", ["USD", "EUR"], ["EUR"], [])], []);
        // Both results share the target. The one with the later time is read back as the latest,
        // even though it was saved second.
        arsiv.KontrolKaydet(new KurKontrolSonucu(DateTime.UtcNow.AddMinutes(-5), hedef, "Tam",
            new LogoKontrolSonucu(hedef, [], []), "Kapalı", null));
        arsiv.KontrolKaydet(new KurKontrolSonucu(DateTime.UtcNow, hedef, "Eksik", eksik, "Gönderildi", null));

        var k = arsiv.SonKontrol()!;
        Assert.Equal((hedef, "Eksik", 1, "Gönderildi"), (k.HedefTarih, k.Durum, k.EksikSayisi, k.MailDurumu));
        // EksikSayisi counts the single missing code. Ozet is formatted as name, table in
        // parentheses, then the missing codes.
        Assert.Equal("ACME (LG_EXCHANGE_003): eksik EUR", k.Ozet);
    }
}
