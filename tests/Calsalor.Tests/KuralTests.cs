/*
 * Unit-tests the rule helpers that the grid and pages rely on: date range bounds, reading and
 * cleaning saved-view JSON, view name checks, set filter selection, confirm dialog keys, brand
 * color CSS and connection string parsing. BilesenTests then renders small components with bUnit
 * in Loose JS mode. It checks modal Escape handling through the recorded JS registration calls,
 * step navigation, the date box, the lookup picker and the light grid. Component tests assert
 * through the callbacks they pass in and the JS calls bUnit records.
 */
using Bunit;
using Calsalor.Blazor;
using Calsalor.Blazor.Data;

namespace Calsalor.Tests;

/// <summary>Grid ve sayfaların dayandığı kurallar.</summary>
public class KuralTests
{
    // 12.03.2025 çarşamba
    [Theory]
    [InlineData(CalsalorAralik.Bugun, "2025-03-12", "2025-03-12")]
    [InlineData(CalsalorAralik.BuHafta, "2025-03-10", "2025-03-16")]
    [InlineData(CalsalorAralik.BuAy, "2025-03-01", "2025-03-31")]
    [InlineData(CalsalorAralik.BuYil, "2025-01-01", "2025-12-31")]
    [InlineData(CalsalorAralik.Tumu, null, null)]
    public void Tarih_araligi_gun_siniri_kapali_utc_siniri_dislayici(CalsalorAralik a, string? bas, string? bit)
    {
        // A late-evening local time checks that the day bounds come from the local date.
        var simdi = new DateTime(2025, 3, 12, 23, 30, 0, DateTimeKind.Local);
        // Gun returns inclusive local day bounds. The week runs from Monday to Sunday around the
        // given Wednesday, and Tumu returns null for both bounds.
        var (gb, gs) = CalsalorTarihAraligi.Gun(a, simdi);
        Assert.Equal(bas, gb?.ToString("yyyy-MM-dd"));
        Assert.Equal(bit, gs?.ToString("yyyy-MM-dd"));
        var (ub, us) = CalsalorTarihAraligi.Utc(a, now: simdi);
        Assert.Equal(bas, ub?.ToLocalTime().ToString("yyyy-MM-dd"));
        // Utc returns an exclusive end that falls on the day after the last included day once
        // converted back to local time, hence AddDays(-1).
        Assert.Equal(bit, us?.ToLocalTime().AddDays(-1).ToString("yyyy-MM-dd"));
        // A non-null start bound is marked as UTC.
        Assert.True(ub is null || ub.Value.Kind == DateTimeKind.Utc);
    }

    [Fact]
    public void Gorunum_json_bozuksa_null_bilinmeyen_kolonlari_atar_yeni_kolonu_sona_ekler()
    {
        // Malformed JSON yields null instead of an exception.
        Assert.Null(CalsalorGridDurumJson.Oku("{bozuk"));
        var d = new CalsalorGridDurum
        {
            Arama = "x", Siralama = [new("Tutar", true), new("Eski", false)],
            KolonFiltre = new() { ["Kod"] = "a", ["Eski"] = "b" },
            TarihFiltre = new() { ["Tarih"] = new(new DateOnly(2025, 1, 2), null) },
            Gizli = ["Eski"], KolonSirasi = ["Tutar", "Eski", "Kod"],
        };
        // Round-trips the state through Yaz and Oku. Temizle then drops every reference to the
        // unknown Eski column from the sort, the text filters, the hidden list and the column
        // order.
        var geri = CalsalorGridDurumJson.Temizle(CalsalorGridDurumJson.Oku(CalsalorGridDurumJson.Yaz(d))!, ["Kod", "Tutar", "Tarih"]);
        Assert.Equal([new CalsalorGridSiralama("Tutar", true)], geri.Siralama);
        Assert.Equal(["Kod"], geri.KolonFiltre.Keys);
        // The date filter is stored under Tarih but found under tarih, so its keys are compared
        // case-insensitively.
        Assert.Equal(new DateOnly(2025, 1, 2), geri.TarihFiltre["tarih"].Bas);
        Assert.Empty(geri.Gizli);
        // KolonSirasiBirlestir keeps the saved order of known columns and appends Tarih, which the
        // saved order lacked.
        Assert.Equal(["Tutar", "Kod", "Tarih"], CalsalorGridDurumJson.KolonSirasiBirlestir(geri.KolonSirasi, ["Kod", "Tutar", "Tarih"]));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("   ", null)]
    [InlineData("  Aylık  ", "Aylık")]
    [InlineData(101, null)]
    public void Gorunum_adi_kirpilir_1_100_karakter(object? ad, string? beklenen) =>
        Assert.Equal(beklenen, CalsalorGridSablonAdi.Dogrula(ad is int n ? new string('a', n) : (string?)ad));

    [Fact]
    public void Set_secimi_yeni_yuklemede_kaldirilani_korur_yeni_degeri_ekler()
    {
        var s = new CalsalorSetSelectionState();
        // C is passed as removed, so it starts unselected.
        s.Sync("k", ["A", "B", "C"], ["C"]);
        Assert.False(s.IsSelected("k", "C"));
        s.Toggle("k", "A");
        // With A toggled off, a reload that brings new value D keeps A and C off and selects D,
        // leaving B and D.
        s.Sync("k", ["A", "B", "C", "D"], ["C"]);
        Assert.Equal(["B", "D"], s.Snapshot()["k"].Order());
        // Two of four values selected counts as a narrowing filter.
        Assert.True(CalsalorSetSelectionState.IsNarrowing(s.SelectedCount("k"), 4));
    }

    [Theory]
    [InlineData("Escape", false, false)]
    [InlineData("Enter", false, true)]
    [InlineData("Enter", true, null)]
    [InlineData("a", false, null)]
    public void Onay_tuslari(string tus, bool tehlikeli, bool? cevap) =>
        Assert.Equal(cevap, CalsalorConfirmKlavye.TusCevabi(tus, tehlikeli));

    [Theory]
    [InlineData("#1a2B3c", true)]
    [InlineData("#abc", true)]
    [InlineData("red;}body{display:none", false)]
    [InlineData(null, false)]
    public void Marka_rengi_yalniz_hex_kabul_eder(string? renk, bool css)
    {
        // Three- and six-digit hex colors produce a --calsalor-primary declaration. A value with
        // CSS syntax, or null, produces null.
        var c = CalsalorMarkaBasiCss.Uret(renk);
        Assert.Equal(css, c != null);
        if (css) Assert.Contains("--calsalor-primary:" + renk, c);
    }

    [Fact]
    public void Sql_girisli_baglanti_dizesi_sql_kimlik_turune_cozulur()
    {
        // User ID and Password resolve to SQL authentication, and the port is split off the server
        // after the comma.
        var p = ConnectionStringBuilder.Parse("Server=db01,1433;Database=LOGO;User ID=sa;Password=x;Encrypt=False");
        Assert.Equal(SqlAuthMode.Sql, p.AuthMode);
        Assert.Equal(("db01", 1433, "sa"), (p.Server, p.Port!.Value, p.Username));
    }
}

/// <summary>Sayfaların yerleştirdiği küçük bileşenler.</summary>
public class BilesenTests : BunitContext
{
    public BilesenTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    [Fact]
    public async Task Modal_escape_koordinatorunden_kapanir()
    {
        var kapandi = 0;
        var cut = Render<CalsalorModal>(p => p.Add(x => x.Open, true).Add(x => x.Title, "Başlık")
            .Add(x => x.OnClose, () => kapandi++).Add(x => x.Body, "<b>gövde</b>"));
        Assert.Contains("Başlık", cut.Find(".calsalor-modal__title").TextContent);
        // Opening the modal registers it for Escape in JS. The test calls EscKapat directly and
        // expects exactly one OnClose call.
        JSInterop.VerifyInvoke("calsalorModal.registerEsc");
        await cut.InvokeAsync(() => cut.Instance.EscKapat());
        Assert.Equal(1, kapandi);
        // Re-rendering with Open false removes the markup and unregisters the Escape handler.
        cut.Render(p => p.Add(x => x.Open, false));
        Assert.Empty(cut.FindAll(".calsalor-modal"));
        JSInterop.VerifyInvoke("calsalorModal.unregisterEsc");
    }

    [Fact]
    public void Adimlar_tiklanan_adimi_bildirir_tamamlananlari_isaretler()
    {
        var secilen = -1;
        var cut = Render<CalsalorSteps>(p => p.Add(x => x.Titles, new List<string> { "Servis", "Logo", "Kur" })
            .Add(x => x.Completed, new[] { true, false }).Add(x => x.Current, 1).Add(x => x.CurrentChanged, i => secilen = i));
        Assert.Contains("✓", cut.FindAll(".calsalor-steps__no")[0].TextContent);
        Assert.Contains("calsalor-steps__item--active", cut.FindAll("li")[1].ClassName);
        // Clicking the third step reports index 2 through CurrentChanged.
        cut.FindAll("button")[2].Click();
        Assert.Equal(2, secilen);
    }

    [Fact]
    public async Task Tarih_kutusu_yazilan_ve_takvimden_gelen_tarihi_bildirir()
    {
        DateTime? deger = null;
        var cut = Render<CalsalorDate>(p => p.Add(x => x.ValueChanged, v => deger = v));
        // Typed text is parsed in day.month.year order.
        cut.Find("input").Change("05.02.2025");
        Assert.Equal(new DateTime(2025, 2, 5), deger);
        JSInterop.VerifyInvoke("calsalorDate.attach");
        // Calendar picks arrive through OnDatePicked as yyyy-MM-dd text.
        await cut.InvokeAsync(() => cut.Instance.OnDatePicked("", true, "2025-03-01"));
        Assert.Equal(new DateTime(2025, 3, 1), deger);
    }
    private sealed record Kisi(int No, string Ad, bool Aktif);

    [Fact]
    public void Secici_pasifleri_gizler_satir_tiklamasi_anahtari_secer()
    {
        int? secilen = null;
        var kisiler = new List<Kisi> { new(1, "Ali", true), new(2, "Veli", false), new(3, "Can", true) };
        var cut = Render<CalsalorLookup<Kisi, int?>>(p => p.Add(x => x.Items, kisiler)
            .Add(x => x.Columns, new List<CalsalorColumn<Kisi>> { new() { Key = "Ad", Title = "Ad", Text = k => k.Ad } })
            .Add(x => x.KeyOf, k => k.No).Add(x => x.TextOf, k => k.Ad).Add(x => x.IsActive, k => k.Aktif)
            .Add(x => x.Value, 2).Add(x => x.ValueChanged, v => secilen = v));
        // The selected inactive key still shows its text, marked as pasif.
        Assert.Equal("Veli (pasif)", cut.Find("input.calsalor-lookup-input").GetAttribute("value"));
        cut.Find("input.calsalor-lookup-input").Click();
        // Seçili pasif satır görünür kalır; diğer pasifler yalnız anahtarla.
        Assert.Equal(3, cut.FindAll("tr.calsalor-data-row").Count);
        cut.FindAll("tr.calsalor-data-row").Single(r => r.TextContent.Contains("Can")).Click();
        Assert.Equal(3, secilen);
        // Picking a row reports its key and closes the modal.
        Assert.Empty(cut.FindAll(".calsalor-modal"));
    }

    [Fact]
    public void Hafif_grid_set_filtresi_ve_siralama()
    {
        var cut = Render<CalsalorGridLite<Kisi>>(p => p
            .Add(x => x.Items, new List<Kisi> { new(1, "Ali", true), new(2, "Veli", false), new(3, "Can", true) })
            .Add(x => x.Columns, new List<CalsalorColumn<Kisi>>
            {
                new() { Key = "Ad", Title = "Ad", Text = k => k.Ad },
                new() { Key = "Aktif", Title = "Aktif", Filter = CalsalorColFilterKind.Set, Text = k => k.Aktif ? "E" : "H" },
            }));
        cut.Find("th[data-col=Ad]").Click();
        cut.Find("[data-set-filter=Aktif] button").Click();
        cut.FindAll(".calsalor-setfilter-list label").Single(l => l.TextContent.Trim() == "H").QuerySelector("input")!.Change(false);
        // Clicking Ad sorts ascending, and unticking H hides the inactive row. That leaves the two
        // active rows in name order.
        Assert.Equal(["Ali", "Can"], cut.FindAll("tr.calsalor-data-row").Select(r => r.QuerySelector("td")!.TextContent.Trim()));
    }
}
