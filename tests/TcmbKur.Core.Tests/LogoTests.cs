/*
 * Integration tests for LogoExchangeWriter and LogoKurOkuyucu against a Logo sample database
 * served by the CoreVeriSunucusu fixture. xUnit creates a class instance per test, and the
 * constructor loads the sample into a newly named database, so no test sees another's rows. Tests
 * write through the writer and then check the tables through the reader or raw SQL. The covered
 * areas are listing and rights checks, first and second writes, undo, the missing-rate check,
 * comparison against archived bulletins, completion of the change history, and learning a table's
 * history id.
 */
using Microsoft.Data.SqlClient;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.Core.Tests;

/// <summary>Logo yazımı, geri alma, kontrol, kıyas ve geçmiş: SQL Server stand-in'i üzerindeki Logo örneğine karşı.</summary>
public sealed class LogoTests : IClassFixture<CoreVeriSunucusu>
{
    /// <summary>
    /// Target date of every write unless a test overrides it. 15 March 2024 is a Friday, which the
    /// comparison test relies on.
    /// </summary>
    private static readonly DateOnly Gun = new(2024, 3, 15);
    private readonly string _cs;
    private readonly string _dosya;

    public LogoTests(CoreVeriSunucusu s)
    {
        // Eight hex characters of a new Guid give each test its own database name.
        var db = "LOGO_" + Guid.NewGuid().ToString("N")[..8];
        s.Sunucu.Yukle(db, CoreVeriSunucusu.OrnekDosya());
        _cs = s.Sunucu.BaglantiDizesi(db);
        // Path of the database file, used to make it read-only in the rights test.
        _dosya = s.Sunucu.Depo.Dosya(db);
    }

    private LogoExchangeWriter Yazici() => new(_cs, null);
    /// <summary>
    /// The optional map from table name to TABLEID is what the history test passes after learning
    /// an id.
    /// </summary>
    private LogoKurOkuyucu Okuyucu(IReadOnlyDictionary<string, int>? harita = null) => new(_cs, harita);

    /// <summary>
    /// Defaults: approved, no update of existing rows, no common daily table, user 0.
    /// </summary>
    private static LogoYazimIstegi Istek(IReadOnlyList<LogoKurSatiri> kurlar, int[] firmalar, bool guncelle = false,
        bool daily = false, int kullanici = 0, bool onayli = true)
        => new(Gun, kurlar, firmalar, onayli, guncelle, daily, kullanici);

    private static LogoKurSatiri Kur(string kod, double r1, double r2, double r3, double r4) => new(kod, r1, r2, r3, r4);

    /// <summary>
    /// Runs raw SQL with named parameters and returns the affected row count. Tests use it to make
    /// changes the way Logo itself would.
    /// </summary>
    private async Task<int> CalistirAsync(string sql, params (string, object)[] p)
    {
        await using var con = new SqlConnection(_cs);
        await con.OpenAsync();
        await using var cmd = new SqlCommand(sql, con);
        foreach (var (ad, v) in p) cmd.Parameters.AddWithValue(ad, v);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Tablodaki bir günün satırları: kod → dört kur.</summary>
    private async Task<Dictionary<string, double[]>> SatirlarAsync(int firmNr, DateOnly gun)
    {
        // Firm 0 is the common table in these tests. ToDictionary throws if a code appears twice
        // on the same day.
        var o = Okuyucu();
        var tablolar = (await o.TablolariListeleAsync(true, default)).Where(t => t.FirmNr == firmNr).ToList();
        var kayitlar = await o.OkuAsync(tablolar, gun, gun, await o.SozlukOkuAsync(default), 1000, default);
        return kayitlar.ToDictionary(k => k.Kod!, k => new[] { k.Rates1, k.Rates2, k.Rates3, k.Rates4 });
    }

    [Fact]
    public async Task Firma_ve_kullanici_listeleri_ornekten_okunur()
    {
        var w = Yazici();
        // Full rights give an empty list of problems.
        Assert.Empty(await w.TestAsync(default));
        // Bağlanamayan test "tablo eksik" listesi değil, hata verir.
        await Assert.ThrowsAsync<SqlException>(() => new LogoExchangeWriter(
            new SqlConnectionStringBuilder(_cs) { Password = "yanlis" }.ConnectionString, null).TestAsync(default));
        var firmalar = await w.FirmalariListeleAsync(default);
        // Firms 1 and 3 have exchange tables and firm 12 has none, in firm-number order.
        Assert.Equal([(1, true), (3, true), (12, false)], firmalar.Select(f => (f.Nr, f.ExchangeTablosuVar)));
        Assert.Equal("ÖRNEK TİCARET", firmalar[0].Ad);
        Assert.Equal([new LogoKullanici(1, "LOGO"), new LogoKullanici(2, "KURCU")], await w.KullanicilariListeleAsync(default));
        var kaynak = await Okuyucu().KurKaynaklariAsync(default);
        // The rate-source column is USEDAILYEXCHANGE. Firm 1 uses its own table, and the other two
        // use the common one.
        Assert.Equal("USEDAILYEXCHANGE", kaynak.Sutun);
        Assert.Equal([LogoKurKaynagi.Firma, LogoKurKaynagi.Ortak, LogoKurKaynagi.Ortak], kaynak.Firmalar.Select(f => f.Kaynak));

        // A login that may not write (the stand-in opens a read-only database file read-only) gets a line per missing right.
        File.SetAttributes(_dosya, FileAttributes.ReadOnly);
        // Pooling is off, so this writer opens new connections rather than reusing ones opened
        // before the file became read-only.
        var salt = new LogoExchangeWriter(new SqlConnectionStringBuilder(_cs) { Pooling = false }.ConnectionString, null);
        // Two lines per table, INSERT then UPDATE, for firm 1, firm 3 and the common daily table,
        // in that order.
        Assert.Equal(["LG_EXCHANGE_001: INSERT izni yok.", "LG_EXCHANGE_001: UPDATE izni yok.", "LG_EXCHANGE_003: INSERT izni yok.",
            "LG_EXCHANGE_003: UPDATE izni yok.", "L_DAILYEXCHANGES: INSERT izni yok.", "L_DAILYEXCHANGES: UPDATE izni yok."], await salt.TestAsync(default));
    }

    [Fact]
    public async Task Yazim_secili_firmalara_ve_genel_tabloya_eslenmis_kurlari_ekler()
    {
        // With daily on, two codes go to firms 1 and 3 plus the common table: 2 × 3 = 6 inserts,
        // while the firm count stays 2.
        var s = await Yazici().YazAsync(Istek([Kur("USD", 32.1, 32.2, 32.0, 32.3), Kur("EUR", 35.1, 35.2, 35.0, 35.3)], [1, 3], daily: true), default);

        Assert.Equal((6, 0, 0, 2), (s.Eklenen, s.Guncellenen, s.Atlanan, s.FirmaSayisi));
        Assert.All(s.Kayitlar, k => Assert.Equal(LogoYazimIslem.Insert, k.Islem));
        foreach (var nr in new[] { 0, 1, 3 })
        {
            var satirlar = await SatirlarAsync(nr, Gun);
            Assert.Equal([32.1, 32.2, 32.0, 32.3], satirlar["USD"]);
            Assert.Equal([35.1, 35.2, 35.0, 35.3], satirlar["EUR"]);
        }
        // Firm 12 has no exchange table, so nothing is read for it.
        Assert.Empty(await SatirlarAsync(12, Gun));
    }

    [Fact]
    public async Task Yazim_tanimsiz_kodu_ve_tablosu_olmayan_firmayi_atlar_uyarir()
    {
        var s = await Yazici().YazAsync(Istek([Kur("USD", 1, 2, 3, 4), Kur("XYZ", 1, 1, 1, 1)], [1, 99]), default);

        // USD is inserted into firm 1 only. The undefined XYZ is skipped, and firm 99 has no
        // table, so it yields a warning naming its table and is not counted.
        Assert.Equal((1, 1, 1), (s.Eklenen, s.Atlanan, s.FirmaSayisi));
        Assert.Contains(s.Uyarilar, u => u.Metin.Contains("XYZ"));
        Assert.Contains(s.Uyarilar, u => u.Metin.Contains(LogoExchangeWriter.FirmaTablosu(99)));
    }

    [Theory]
    [InlineData(true, 1.5, 1, 0)]
    [InlineData(false, 1.0, 0, 1)]
    public async Task Ikinci_yazim_yalniz_farkli_satirlara_dokunur(bool guncelle, double r1, int guncellenen, int tamamlanan)
    {
        // The first write leaves USD with columns 3 and 4 at zero. EUR is identical in both writes
        // and is skipped, so only USD yields a record.
        var w = Yazici();
        await w.YazAsync(Istek([Kur("USD", 1, 2, 0, 0), Kur("EUR", 5, 6, 7, 8)], [1]), default);

        var s = await w.YazAsync(Istek([Kur("USD", 1.5, 2, 3, 4), Kur("EUR", 5, 6, 7, 8)], [1], guncelle), default);

        Assert.Equal((0, guncellenen, tamamlanan, 1), (s.Eklenen, s.Guncellenen, s.Tamamlanan, s.Atlanan));
        var y = Assert.Single(s.Kayitlar);
        // Update mode overwrites Rates1 with 1.5. Without it, only the zero columns 3 and 4 are
        // filled, Rates1 stays 1.0, and the row counts as completed rather than updated.
        Assert.Equal(("USD", LogoYazimIslem.Update, 1.0, 0.0), (y.Kod, y.Islem, y.OncekiRates1, y.OncekiRates3));
        Assert.Equal(guncelle ? LogoYazimSinifi.Guncellendi : LogoYazimSinifi.EksikTamamlandi, LogoYazimSiniflandirma.Sinifla(y));
        Assert.Equal([r1, 2, 3, 4], (await SatirlarAsync(1, Gun))["USD"]);
    }

    [Fact]
    public async Task Geri_alma_onceki_degerleri_geri_yazar_eklenenleri_siler()
    {
        var w = Yazici();
        // The first write is unapproved. The second updates USD and inserts EUR, and undoing it
        // should reverse both.
        var ilk = await w.YazAsync(Istek([Kur("USD", 1, 2, 0, 0)], [1], onayli: false), default);
        var ikinci = await w.YazAsync(Istek([Kur("USD", 1.5, 2, 3, 4), Kur("EUR", 5, 6, 7, 8)], [1], guncelle: true), default);

        var g = await w.GeriAlAsync(ikinci.Kayitlar, 0, default);

        // Both records are undone: USD goes back to 1,2,0,0, EUR is deleted, and the restored row
        // keeps the first write's unapproved flag.
        Assert.Equal((2, 0), (g.GeriAlinan, g.Atlanan));
        var satirlar = await SatirlarAsync(1, Gun);
        Assert.Equal([1, 2, 0, 0], satirlar["USD"]);
        Assert.False(satirlar.ContainsKey("EUR"));
        var okunan = (await Okuyucu().OkuAsync([new LogoKurTablosu(1, "", LogoExchangeWriter.FirmaTablosu(1))], Gun, Gun,
            await Okuyucu().SozlukOkuAsync(default), 10, default)).Single();
        Assert.False(okunan.Onayli);

        // A row changed in Logo after the write is left as it is.
        await CalistirAsync($"UPDATE {LogoExchangeWriter.FirmaTablosu(1)} SET RATES1 = 9 WHERE LREF = @r", ("@r", ilk.Kayitlar[0].LogoRef));
        // Undo compares against what it wrote. Rates1 is now 9, so the row is skipped and keeps
        // that value.
        var g2 = await w.GeriAlAsync(ilk.Kayitlar, 0, default);
        Assert.Equal((0, 1), (g2.GeriAlinan, g2.Atlanan));
        Assert.Equal(9, (await SatirlarAsync(1, Gun))["USD"][0]);
    }

    [Fact]
    public async Task Kontrol_eksik_ve_tanimsiz_kodlari_bildirir()
    {
        var w = Yazici();
        await w.YazAsync(Istek([Kur("USD", 1, 2, 3, 4)], [1]), default);

        // USD was written only to firm 1, not daily. The common table misses USD and EUR, and firm
        // 1 misses EUR, with XYZ reported as undefined rather than missing. Firm 99 has no table,
        // so both defined codes are missing, for 2 + 1 + 2 = 5.
        var k = await w.KontrolAsync(Gun, ["USD", "EUR", "XYZ"], [1, 99], dailyKontrol: true, default);

        Assert.False(k.Tam);
        var t = k.Tablolar.ToDictionary(x => x.FirmNr);
        Assert.Equal(["USD", "EUR"], t[0].Eksik);
        Assert.Equal(["EUR"], t[1].Eksik);
        Assert.Equal(["XYZ"], t[1].Tanimsiz);
        Assert.Equal(["USD", "EUR"], t[99].Eksik);
        Assert.Equal(5, k.EksikSayisi);
        Assert.Contains(k.Uyarilar, u => u.Metin.Contains(LogoExchangeWriter.FirmaTablosu(99)));
    }

    [Fact]
    public async Task Kiyas_satirlari_yazilmis_farkli_yazilmamis_ve_arsivde_yok_diye_ayirir()
    {
        // 14 Mart bülteni 15 Mart'ın kurudur; 20 gün sonrasına yakın bülten yoktur.
        var bulten = Gun.AddDays(-1);
        KurSatirKaydi A(string kod, decimal da, int birim = 1) => new(bulten, kod, kod, birim, da, da + 0.1m, da - 0.1m, da + 0.2m, 0);
        // Friday's bulletin is Monday's rate, not Saturday's.
        var arsiv = new[] { A("USD", 32m), A("EUR", 35m), A("GBP", 40m), A("CHF", 21m, 100), A("XYZ", 1m), A("USD", 32m) with { BultenTarihi = Gun } };
        var w = Yazici();
        // EUR's third rate is 31.9, against the archive's 35 − 0.1 = 34.9, giving a −3.0 deviation
        // on column 3. CHF 0.21 per unit matches the archive's 21 per 100 once units are divided.
        await w.YazAsync(Istek([Kur("USD", 32, 32.1, 31.9, 32.2), Kur("EUR", 35, 35.1, 31.9, 35.2), Kur("CHF", 0.21, 0.211, 0.209, 0.212)], [1]), default);
        // The USD write 20 days later has no nearby archive bulletin, so that row is ArsivdeYok.
        await w.YazAsync(Istek([Kur("USD", 33, 33, 33, 33)], [1]) with { HedefTarih = Gun.AddDays(20) }, default);

        var o = Okuyucu();
        var tablolar = (await o.TablolariListeleAsync(false, default)).Where(t => t.FirmNr == 1).ToList();
        var sozluk = await o.SozlukOkuAsync(default);
        var kayitlar = await o.OkuAsync(tablolar, Gun, Gun.AddDays(20), sozluk, 1000, default);
        var ayar = new KurAyarlari { BirimeBol = true };
        // Rows are compared first, then limited to the window from the target date to 20 days
        // later.
        var satirlar = LogoKurKiyas.Pencerele(LogoKurKiyas.Kiyasla(tablolar, arsiv, kayitlar, ayar, sozluk), Gun, Gun.AddDays(20));

        var durum = satirlar.ToDictionary(s => (s.Kod, s.Tarih), s => s);
        Assert.Equal(LogoKurDurum.Yazilmis, durum[("USD", Gun)].Durum);
        Assert.Equal(LogoKurDurum.Yazilmis, durum[("CHF", Gun)].Durum);
        var farkli = durum[("EUR", Gun)];
        Assert.Equal(LogoKurDurum.DegerFarkli, farkli.Durum);
        var f = Assert.Single(farkli.Farklar);
        Assert.Equal((3, KurKaynak.EfektifAlis), (f.Sutun, f.Kaynak));
        Assert.Equal(-3.0, f.Sapma, 6);
        Assert.Equal(LogoKurDurum.Yazilmamis, durum[("GBP", Gun)].Durum);
        Assert.Equal(LogoKurDurum.Tanimsiz, durum[("XYZ", Gun)].Durum);
        Assert.Equal(LogoKurDurum.ArsivdeYok, durum[("USD", Gun.AddDays(20))].Durum);
        Assert.Equal(bulten, durum[("USD", Gun)].BultenTarihi);
        // Monday 18 March is expected from Friday's bulletin and is unwritten. Saturday has no row
        // at all.
        Assert.Equal((LogoKurDurum.Yazilmamis, Gun), (durum[("USD", Gun.AddDays(3))].Durum, durum[("USD", Gun.AddDays(3))].BultenTarihi));
        Assert.DoesNotContain(("USD", Gun.AddDays(1)), durum.Keys);
        var ozet = LogoKurKiyas.Ozetle(satirlar);
        // Seven rows: USD and CHF written, EUR different, GBP and Monday's USD unwritten, one with
        // no archive and XYZ undefined. Everything except the two written rows counts as a
        // problem, giving 5.
        Assert.Equal((2, 1, 2, 1, 1, 7, 5), (ozet.Yazilmis, ozet.DegerFarkli, ozet.Yazilmamis, ozet.ArsivdeYok, ozet.Tanimsiz, ozet.Toplam, ozet.Sorunlu));
    }

    [Fact]
    public async Task Gecmis_tamamlama_arsivdeki_yazimlari_gecmise_bir_kez_yazar()
    {
        var w = Yazici();
        // A daily write of two codes to firm 1 yields four records, two in the firm table and two
        // in the common table.
        var s = await w.YazAsync(Istek([Kur("USD", 1, 2, 3, 4), Kur("EUR", 5, 6, 7, 8)], [1], daily: true), default);
        var an = new DateTime(2024, 3, 14, 16, 0, 5, DateTimeKind.Utc);
        var adaylar = s.Kayitlar.Select(y => new KurDefterAdayi(Guid.NewGuid(), an, "op", y,
            y.Kod == "EUR" ? an.AddHours(1) : null, null)).ToList();

        // Only the common table has a known TABLEID; the EUR row was undone, which adds an entry.
        var isler = LogoDefterYazim.GecmiseIsler(adaylar, Gun);
        // Three jobs: USD's insert and EUR's insert in the common table, plus one for EUR's undo
        // an hour later.
        Assert.Equal(3, isler.Count);

        var sonuc = await w.DefterTamamlaAsync(isler, 1, default);
        Assert.Equal((3, 0), (sonuc.Yazilan, sonuc.Atlanan));
        // Running the same jobs again writes nothing and skips all three, so completion is done
        // once only.
        var tekrar = await w.DefterTamamlaAsync(isler, 1, default);
        Assert.Equal((0, 3), (tekrar.Yazilan, tekrar.Atlanan));

        var o = Okuyucu();
        var genel = (await o.TablolariListeleAsync(true, default)).Where(t => t.FirmNr == 0).ToList();
        var eur = (await o.OkuAsync(genel, Gun, Gun, await o.SozlukOkuAsync(default), 10, default)).Single(k => k.Kod == "EUR");
        Assert.Equal(LogoDenetimKaynagi.Gecmis, eur.Denetim.Kaynak);
        Assert.Equal(2, eur.Denetim.Islemler.Count);
        Assert.Equal(1, eur.Denetim.EkleyenNo);
        // The stored UTC instant reads back as local time.
        Assert.Equal(an.ToLocalTime(), eur.Denetim.EklemeAni);
    }

    [Theory]
    [InlineData(0, 1, 0, LogoDefterEngeli.KullaniciSecilmemis)]
    [InlineData(1, 0, 0, LogoDefterEngeli.AdayYok)]
    [InlineData(1, 2, 0, LogoDefterEngeli.TabloIdBilinmiyor)]
    public void Gecmis_onizlemesi_engeli_bildirir(int kullanici, int aday, int isSayisi, LogoDefterEngeli engel)
    {
        // Traced cases: user 0 means no user is selected, zero candidates means nothing to do, and
        // candidates with zero jobs means the TABLEID is unknown.
        var o = LogoDefterYazim.Onizle(aday, isSayisi, kullanici);
        Assert.Equal((false, engel), (o.Yapilabilir, o.Engel));
    }

    [Fact]
    public async Task TabloId_penceredeki_gecmis_kaydindan_ogrenilir_ve_denetimde_kullanilir()
    {
        var s = await Yazici().YazAsync(Istek([Kur("USD", 1, 2, 3, 4)], [1]), default);
        var lref = s.Kayitlar[0].LogoRef;
        var tablo = LogoExchangeWriter.FirmaTablosu(1);
        var baslangic = new DateTime(2024, 3, 15, 10, 0, 0);
        const string ekle = "INSERT INTO DEFTERI (TABLEID, DATAREF, MODIFIEDBY, MODIFIEDDATE, MODIFIEDHOUR, MODIFIEDMIN, MODIFIEDSEC, USERNAME, MODIFTXT) "
            + "VALUES (@id, @ref, 1, @gun, @saat, 0, 0, 'LOGO', '')";
        // Two history entries for the written row, TABLEID 410 at 09:00 and 412 at 11:00 on the
        // same day.
        await CalistirAsync(ekle, ("@id", 410), ("@ref", lref), ("@gun", baslangic.Date), ("@saat", 9));
        await CalistirAsync(ekle, ("@id", 412), ("@ref", lref), ("@gun", baslangic.Date), ("@saat", 11));

        var adaylar = await Okuyucu().DefterAdaylariAsync(tablo, lref, default);
        // With a 10:00 start, 412 is expected, the entry at 11:00 rather than the earlier one at
        // 410. An unrecognised table name gives TabloTaninmiyor.
        var sonuc = LogoTabloIdOgrenme.Ogren(tablo, lref, baslangic, adaylar, DateTimeOffset.Now);

        Assert.Equal(LogoTabloIdOgrenmeDurumu.Ogrenildi, sonuc.Durum);
        Assert.Equal((tablo, 412, lref), (sonuc.Kanit!.Tablo, sonuc.Kanit.TabloId, sonuc.Kanit.Lref));
        Assert.Equal(LogoTabloIdOgrenmeDurumu.TabloTaninmiyor, LogoTabloIdOgrenme.Ogren("L_CAPIFIRM", lref, baslangic, adaylar, DateTimeOffset.Now).Durum);

        var harita = new Dictionary<string, int> { [tablo] = 412 };
        var o = Okuyucu(harita);
        // With the learned id mapped, the reader takes the change time, 11:00, from the history
        // entry.
        var kayit = (await o.OkuAsync([new LogoKurTablosu(1, "", tablo)], Gun, Gun, await o.SozlukOkuAsync(default), 10, default)).Single();
        Assert.Equal(new DateTime(2024, 3, 15, 11, 0, 0), kayit.Denetim.DegistirmeAni);

        // A writer given the learned id files its own write to the firm table in the history.
        await new LogoExchangeWriter(_cs, null, harita).YazAsync(Istek([Kur("EUR", 5, 6, 7, 8)], [1], kullanici: 1), default);
        var eur = (await o.OkuAsync([new LogoKurTablosu(1, "", tablo)], Gun, Gun, await o.SozlukOkuAsync(default), 10, default)).Single(k => k.Kod == "EUR");
        Assert.Equal((LogoDenetimKaynagi.Gecmis, 1), (eur.Denetim.Kaynak, eur.Denetim.EkleyenNo));
    }
}
