/*
 * Covers the TCMB bulletin pipeline. TcmbXmlParser turns bulletin XML into a TcmbBulletin, and
 * TcmbUrl builds the archive address for a date. TcmbHttpClient walks back day by day to the
 * nearest published bulletin, and BultenTakvimi judges whether a found bulletin is current and
 * when the next one is released. The walk-back is tested through a scripted ITcmbClient that
 * records requested dates, and the HTTP path through a handler with a fixed status and body.
 */
using System.Net;
using Erp.Tcmb;

namespace Erp.Tests;

public class TcmbXmlParserTests
{
    /// <summary>
    /// The first Currency uses the Kod attribute with all prices set and empty cross rates. The
    /// second has only CurrencyCode, a unit of 100, an unparsable selling price and a cross rate.
    /// The third has a blank Kod and must be dropped.
    /// </summary>
    private const string Bulten = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Tarih_Date Tarih="12.12.2026" Date="12/12/2026" Bulten_No="2026/235">
          <Currency CrossOrder="0" Kod="USD" CurrencyCode="USD">
            <Unit>1</Unit><Isim>ABD DOLARI</Isim><CurrencyName>US DOLLAR</CurrencyName>
            <ForexBuying>34.5012</ForexBuying><ForexSelling>34.5634</ForexSelling>
            <BanknoteBuying>34.4770</BanknoteBuying><BanknoteSelling>34.6152</BanknoteSelling>
            <CrossRateUSD/><CrossRateOther/>
          </Currency>
          <Currency CrossOrder="2" CurrencyCode="JPY">
            <Unit>100</Unit><Isim>JAPON YENİ</Isim><CurrencyName>JAPENESE YEN</CurrencyName>
            <ForexBuying>22.5</ForexBuying><ForexSelling>abc</ForexSelling>
            <CrossRateUSD>153.2</CrossRateUSD>
          </Currency>
          <Currency Kod=" "><Unit>1</Unit></Currency>
        </Tarih_Date>
        """;

    [Fact]
    public void Bulten_iki_semayi_da_okur_kodsuzu_atar()
    {
        var b = TcmbXmlParser.Parse(Bulten);

        Assert.Equal(new DateOnly(2026, 12, 12), b.Tarih);
        Assert.Equal("2026/235", b.BultenNo);
        Assert.Equal(["USD", "JPY"], b.Kurlar.Select(k => k.Kod));
        var usd = b.Kurlar[0];
        // The empty CrossRateUSD element reads as 0, the same as an unreadable number.
        Assert.Equal(("ABD DOLARI", "US DOLLAR", 1, 34.5012m, 34.5634m, 34.4770m, 34.6152m, 0m),
            (usd.Ad, usd.AdEn, usd.Birim, usd.DovizAlis, usd.DovizSatis, usd.EfektifAlis, usd.EfektifSatis, usd.CaprazUsd));
        // Old schema (CurrencyCode only), an unreadable number falls back to 0.
        var jpy = b.Kurlar[1];
        Assert.Equal((100, 22.5m, 0m, 153.2m), (jpy.Birim, jpy.DovizAlis, jpy.DovizSatis, jpy.CaprazUsd));
    }

    [Fact]
    public void BirimeBol_alis_satisi_bolur_caprazi_birakir()
    {
        // BirimeBol rescales to a unit of 1, so 22.5 / 100 = 0.225, while the USD cross rate of
        // 153.2 is left unchanged.
        var jpy = TcmbXmlParser.Parse(Bulten).Kurlar[1].BirimeBol();
        Assert.Equal((1, 0.225m, 153.2m), (jpy.Birim, jpy.DovizAlis, jpy.CaprazUsd));
    }

    /// <summary>
    /// The rows are empty input, a root other than Tarih_Date, a missing Tarih, and a Tarih in
    /// yyyy-MM-dd form. Each must raise FormatException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("<Rates Tarih=\"12.12.2026\"/>")]
    [InlineData("<Tarih_Date Bulten_No=\"1\"/>")]
    [InlineData("<Tarih_Date Tarih=\"2026-12-12\"/>")]
    public void Bozuk_bulten_FormatException_verir(string xml) =>
        Assert.Throws<FormatException>(() => TcmbXmlParser.Parse(xml));

    /// <summary>
    /// The path is a yyyyMM folder followed by a ddMMyyyy.xml file, so 5 March 2026 gives
    /// 202603/05032026.xml.
    /// </summary>
    [Fact]
    public void Url_gecmis_dizin_semasini_izler() =>
        Assert.Equal("https://www.tcmb.gov.tr/kurlar/202603/05032026.xml", TcmbUrl.ForDate(new DateOnly(2026, 3, 5)));
}

public class TcmbGeriAramaTests
{
    /// <summary>
    /// Records every requested date in order and answers through the supplied function.
    /// FetchForTargetAsync delegates to the static search, so the shipped walk-back logic runs
    /// against this client.
    /// </summary>
    private sealed class SahteIstemci(Func<DateOnly, TcmbFetchResult?> cevap) : ITcmbClient
    {
        public List<DateOnly> Istenen { get; } = [];
        public Task<TcmbFetchResult?> FetchAsync(DateOnly tarih, CancellationToken ct)
        {
            Istenen.Add(tarih);
            return Task.FromResult(cevap(tarih));
        }
        public Task<TcmbFetchResult?> FetchForTargetAsync(DateOnly hedef, int lookbackDays, CancellationToken ct) =>
            TcmbHttpClient.FetchForTargetAsync(this, hedef, lookbackDays, ct);
    }

    /// <summary>
    /// A result with no rates is enough for tests that only check which date was found.
    /// </summary>
    private static TcmbFetchResult Sonuc(DateOnly d) => new(new TcmbBulletin(d, "1", []), "<x/>", "u");

    [Fact]
    public async Task Pazartesi_hedefi_cumaya_kadar_geri_gider()
    {
        // 14 December 2026 is a Monday and only Fridays answer. The two-argument search starts one
        // day back and asks Sunday, Saturday, then Friday the 11th, stopping at the first hit.
        var pazartesi = new DateOnly(2026, 12, 14);
        var istemci = new SahteIstemci(d => d.DayOfWeek == DayOfWeek.Friday ? Sonuc(d) : null);

        var r = await istemci.FetchForTargetAsync(pazartesi, 10, CancellationToken.None);

        Assert.Equal(new DateOnly(2026, 12, 11), r!.Bulten.Tarih);
        Assert.Equal([pazartesi.AddDays(-1), pazartesi.AddDays(-2), pazartesi.AddDays(-3)], istemci.Istenen);
    }

    [Theory]
    [InlineData(0, 1, 1)]   // lookback is clamped to at least one day
    [InlineData(99, 1, 60)] // and at most 60
    [InlineData(3, 0, 3)]   // ilkGeri 0 starts at the target itself
    public async Task Pencere_sinirlanir_ve_bulunamazsa_null(int geri, int ilkGeri, int beklenenIstek)
    {
        // Every row finds nothing, so the search runs its whole window and the recorded request
        // count equals the window size. In each row the first request is hedef minus ilkGeri.
        var hedef = new DateOnly(2026, 12, 10);
        var istemci = new SahteIstemci(_ => null);

        var r = await TcmbHttpClient.FetchForTargetAsync(istemci, hedef, geri, ilkGeri, CancellationToken.None);

        Assert.Null(r);
        Assert.Equal(beklenenIstek, istemci.Istenen.Count);
        Assert.Equal(hedef.AddDays(-ilkGeri), istemci.Istenen[0]);
    }

    /// <summary>
    /// Answers every request with the same status and body, and keeps each requested URL so tests
    /// can check which days were fetched.
    /// </summary>
    private sealed class Isleyici(HttpStatusCode kod, string govde = "") : HttpMessageHandler
    {
        public List<string> Adresler { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Adresler.Add(r.RequestUri!.ToString());
            return Task.FromResult(new HttpResponseMessage(kod) { Content = new StringContent(govde) });
        }
    }

    [Fact]
    public async Task Http_404_gun_yok_sayilir_diger_hatalar_atilir()
    {
        var yok = new Isleyici(HttpStatusCode.NotFound);
        // With 404 on every day and a window of 2, the client asks for the 9th, then the 8th, and
        // returns null, since a 404 counts as no bulletin that day.
        Assert.Null(await new TcmbHttpClient(new HttpClient(yok)).FetchForTargetAsync(new DateOnly(2026, 12, 10), 2, default));
        Assert.Equal([TcmbUrl.ForDate(new(2026, 12, 9)), TcmbUrl.ForDate(new(2026, 12, 8))], yok.Adresler);

        // Any other failure status, here 503, must surface as HttpRequestException rather than a
        // null result.
        var hata = new TcmbHttpClient(new HttpClient(new Isleyici(HttpStatusCode.ServiceUnavailable)));
        await Assert.ThrowsAsync<HttpRequestException>(() => hata.FetchForTargetAsync(new DateOnly(2026, 12, 10), 5, default));
    }

    [Fact]
    public async Task Http_govde_bulten_olarak_ayrisir()
    {
        var xml = "<Tarih_Date Tarih=\"09.12.2026\" Bulten_No=\"7\"><Currency Kod=\"EUR\"><ForexBuying>1.5</ForexBuying></Currency></Tarih_Date>";
        // The result keeps the response body unchanged in RawXml, next to the parsed bulletin.
        var r = await new TcmbHttpClient(new HttpClient(new Isleyici(HttpStatusCode.OK, xml))).FetchAsync(new DateOnly(2026, 12, 9), default);
        Assert.Equal((new DateOnly(2026, 12, 9), "EUR", xml), (r!.Bulten.Tarih, r.Bulten.Kurlar[0].Kod, r.RawXml));
    }
}

public class BultenTakvimiTests
{
    /// <summary>
    /// 11 December 2026 is a Friday, so these three dates span a weekend.
    /// </summary>
    private static readonly DateOnly Cuma = new(2026, 12, 11), Pazartesi = new(2026, 12, 14), Sali = new(2026, 12, 15);

    [Fact]
    public void Erken_cekim_ilan_saatinden_once_engeller()
    {
        // Tuesday's target needs Monday's bulletin; on Monday 10:00 only Friday's is out.
        var d = BultenTakvimi.Degerlendir(Sali, Cuma, Pazartesi.ToDateTime(new TimeOnly(10, 0)));
        // Engelle true means the fetch is blocked, and the warning must name the 15:30 release
        // time.
        Assert.Equal((BultenDurum.ErkenCekim, Pazartesi, true), (d.Durum, d.Beklenen, d.Engelle));
        Assert.Contains("15:30", d.Uyari);
    }

    [Theory]
    [InlineData(14, 11, false, BultenDurum.TatilDevri)] // Monday target, Friday bulletin: weekend carried over
    [InlineData(15, 14, false, BultenDurum.Guncel)]
    [InlineData(15, 15, true, BultenDurum.Guncel)]      // same-day: Tuesday's own bulletin
    [InlineData(15, 11, false, BultenDurum.TatilDevri)] // expected bulletin out, but an older one was used
    public void Degerlendir_durumlari(int hedef, int bulunan, bool ayniGun, BultenDurum beklenen)
    {
        // The clock is fixed after every release involved, so only the target/found pair and
        // ayniGun decide the state. A warning is expected exactly when the state is not Guncel,
        // and nothing is blocked.
        var d = BultenTakvimi.Degerlendir(new(2026, 12, hedef), new(2026, 12, bulunan), new DateTime(2026, 12, 16, 9, 0, 0), ayniGun);
        Assert.Equal(beklenen, d.Durum);
        Assert.Equal(beklenen == BultenDurum.Guncel, d.Uyari is null);
        Assert.False(d.Engelle);
    }

    /// <summary>
    /// In every row the result lands at 15:30. A workday time before 15:30 keeps the same day,
    /// while a time at 15:30 or later, or on a weekend, moves to the next workday.
    /// </summary>
    [Theory]
    [InlineData(2026, 12, 11, 15, 29, 2026, 12, 11)] // Friday before release: today
    [InlineData(2026, 12, 11, 15, 30, 2026, 12, 14)] // at release time: next workday
    [InlineData(2026, 12, 12, 9, 0, 2026, 12, 14)]   // Saturday: Monday
    public void Sonraki_ilan(int y, int m, int d, int h, int dk, int ey, int em, int ed) =>
        Assert.Equal(new DateTime(ey, em, ed, 15, 30, 0), BultenTakvimi.SonrakiIlan(new DateTime(y, m, d, h, dk, 0)));

    [Fact]
    public void Gecerli_gun_ve_en_gec_hedef()
    {
        // A Friday bulletin is valid for Monday, and at 20:00 on Monday the bulletin in force is
        // still Friday's.
        Assert.Equal(Pazartesi, BultenTakvimi.IlanGecerliGunu(Cuma));
        Assert.Equal(Cuma, BultenTakvimi.GecerliBultenGunu(Pazartesi.ToDateTime(new TimeOnly(20, 0))));
        // After Friday's 16:00 release the latest reachable target is Monday, while with ayniGun
        // at Sunday noon it is the Friday.
        Assert.Equal(Pazartesi, BultenTakvimi.EnGecHedef(Cuma.ToDateTime(new TimeOnly(16, 0))));
        Assert.Equal(Cuma, BultenTakvimi.EnGecHedef(new DateTime(2026, 12, 13, 12, 0, 0), ayniGun: true));
    }
}
