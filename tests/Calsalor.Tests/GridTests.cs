/*
 * Renders CalsalorGrid over four fixed rows and four columns, then checks sorting, column filters,
 * search, grouping and Excel export by reading the rendered rows. Ciz gives every test the same
 * items, columns and export options, and can turn grouping on with a default group column. Kodlar
 * reads the Kod cell of each data row in display order. The export tests read the workbook back
 * from the arguments of the recorded calsalorDownload call, which Loose JS interop accepts without
 * any setup.
 */
using System.Globalization;
using Bunit;
using Calsalor.Blazor;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Tests;

/// <summary>
/// The row type is also used by GorunumSqlTests.
/// </summary>
public sealed record Satir(string Kod, string Grup, decimal Tutar, DateTime Tarih);

/// <summary>CalsalorGrid, uygulama sayfalarının verdiği parametrelerle (bUnit).</summary>
public class GridTests : BunitContext
{
    private static readonly List<Satir> Veri =
    [
        new("ab1", "X", 100m, new DateTime(2025, 1, 1)),
        new("cd2", "Y", 300m, new DateTime(2025, 1, 3)),
        new("AB3", "X", 250.5m, new DateTime(2025, 1, 2)),
        new("ef4", "Y", 50m, new DateTime(2025, 1, 5)),
    ];

    /// <summary>
    /// Grup gets a set filter and Tarih a date filter. Tutar is summed as an aggregate but cannot
    /// be grouped, so only Grup can be a group column.
    /// </summary>
    private static List<CalsalorColumn<Satir>> Kolonlar() =>
    [
        new() { Key = "Kod", Title = "Kod", Text = s => s.Kod, Value = s => s.Kod },
        new() { Key = "Grup", Title = "Grup", Filter = CalsalorColFilterKind.Set, FilterValue = s => s.Grup, Text = s => s.Grup },
        new() { Key = "Tutar", Title = "Tutar", Type = GridColType.Number, Aggregate = GridAggregate.Sum, Format = "N2",
                Text = s => s.Tutar.ToString(CultureInfo.InvariantCulture), Value = s => s.Tutar, Gruplanabilir = false },
        new() { Key = "Tarih", Title = "Tarih", Type = GridColType.Date, Format = "dd.MM.yyyy", Filter = CalsalorColFilterKind.Date,
                Text = s => s.Tarih.ToString("dd.MM.yyyy"), Value = s => s.Tarih },
    ];

    public GridTests() => JSInterop.Mode = JSRuntimeMode.Loose;

    private IRenderedComponent<CalsalorGrid<Satir>> Ciz(bool grup = false, string? varsayilanGrup = null) =>
        Render<CalsalorGrid<Satir>>(p => p
            .Add(x => x.Items, Veri).Add(x => x.Columns, Kolonlar()).Add(x => x.GridKey, "test")
            .Add(x => x.EnableGrouping, grup).Add(x => x.DefaultGroup, varsayilanGrup)
            .Add(x => x.EnableExport, true).Add(x => x.ExportTitle, "Liste"));

    private static List<string> Kodlar(IRenderedComponent<CalsalorGrid<Satir>> cut) =>
        cut.FindAll("tr.calsalor-data-row").Select(r => r.QuerySelector("td")!.TextContent.Trim()).ToList();

    [Fact]
    public void Baslik_tiklamasi_siralar_ctrl_ikinci_anahtar_ekler()
    {
        var cut = Ciz();
        cut.Find("th[data-col=Tutar]").Click();
        // The first click sorts Tutar ascending: 50, 100, 250.5, 300.
        Assert.Equal(["ef4", "ab1", "AB3", "cd2"], Kodlar(cut));
        cut.Find("th[data-col=Tutar]").Click();
        // A second click on the same header reverses the order.
        Assert.Equal(["cd2", "AB3", "ab1", "ef4"], Kodlar(cut));
        // Grup artan, içinde tarih artan; çoklu sıralamada sıra numarası görünür.
        cut.Find("th[data-col=Grup]").Click();
        // A plain click on Grup replaces the Tutar sort. A Ctrl-click adds Tarih as the second
        // key, so within X ab1 comes before AB3 by date, and within Y cd2 comes before ef4.
        cut.Find("th[data-col=Tarih]").Click(new MouseEventArgs { CtrlKey = true });
        Assert.Equal(["ab1", "AB3", "cd2", "ef4"], Kodlar(cut));
        Assert.Contains("▲2", cut.Find("th[data-col=Tarih]").TextContent);
    }

    [Fact]
    public async Task Metin_set_ve_tarih_filtreleri_satirlari_daraltir()
    {
        var cut = Ciz();
        // The Kod filter matches case-insensitively: "ab" keeps ab1 and AB3.
        cut.Find("tr.calsalor-filter-row th:nth-child(1) input").Input("ab");
        Assert.Equal(["ab1", "AB3"], Kodlar(cut));
        // A blank value clears the text filter, which is why all four rows can return later in the
        // test.
        cut.Find("tr.calsalor-filter-row th:nth-child(1) input").Input(" ");

        cut.Find("[data-set-filter=Grup] button").Click();
        var y = cut.FindAll(".calsalor-setfilter-list label").Single(l => l.TextContent.Trim() == "Y");
        // Unticking Y leaves one of the two group values selected, and the button shows this as
        // 1/2.
        y.QuerySelector("input")!.Change(false);
        Assert.Equal(["ab1", "AB3"], Kodlar(cut));
        Assert.Contains("1/2", cut.Find("[data-set-filter=Grup] button").TextContent);
        cut.Find(".calsalor-setfilter-all input").Change(true);   // 1/2 → tümü
        Assert.Equal(4, Kodlar(cut).Count);

        // Takvimden (JS) gelen uçlar: kapalı aralık [02.01, 03.01].
        await cut.InvokeAsync(() => cut.Instance.OnDatePicked("Tarih", true, "2025-01-02"));
        await cut.InvokeAsync(() => cut.Instance.OnDatePicked("Tarih", false, "2025-01-03"));
        Assert.Equal(["cd2", "AB3"], Kodlar(cut));
        // An empty end value clears only the end bound. ef4's later date comes back while the
        // start bound still excludes ab1.
        await cut.InvokeAsync(() => cut.Instance.OnDatePicked("Tarih", false, ""));
        Assert.Equal(["cd2", "AB3", "ef4"], Kodlar(cut));
    }

    [Fact]
    public void Arama_tum_parcalari_satir_metninde_arar()
    {
        var cut = Ciz();
        // Every space-separated part must appear in the row text. Y matches the group and 300
        // matches Tutar, and only cd2 has both.
        cut.Find(".calsalor-grid-toolbar input[type=search]").Input("y 300");
        Assert.Equal(["cd2"], Kodlar(cut));
        cut.Find(".calsalor-grid-toolbar input[type=search]").Input("AB");
        Assert.Equal(["ab1", "AB3"], Kodlar(cut));
    }

    [Fact]
    public void Gruplama_alt_toplam_genel_toplam_ve_daraltma()
    {
        var cut = Ciz(grup: true, varsayilanGrup: "Grup");
        var basliklar = cut.FindAll("tr.calsalor-group-row").Select(r => r.TextContent.Trim()).ToList();
        Assert.Equal(2, basliklar.Count);
        Assert.Contains("Grup: X", basliklar[0]);
        // Group X holds ab1 and AB3, so its header shows the count 2.
        Assert.Contains("(2)", basliklar[0]);
        // Gruplanan kolon gizlenir; alt toplamlar ve genel toplam tr-TR biçimli.
        Assert.Empty(cut.FindAll("th[data-col=Grup]"));
        var altlar = cut.FindAll("tr.calsalor-group-footer").Select(r => r.TextContent).ToList();
        // X sums to 100 + 250.5 = 350.50 and Y to 300 + 50 = 350.00. The grand total is 700.50.
        Assert.Contains("350,50", altlar[0]);
        Assert.Contains("350,00", altlar[1]);
        Assert.Contains("700,50", cut.Find("tr.calsalor-grand-total").TextContent);

        cut.FindAll("tr.calsalor-group-row")[0].Click();   // X daralır
        Assert.Equal(["cd2", "ef4"], Kodlar(cut));
        // The collapsed header still carries X's subtotal.
        Assert.Contains("350,50", cut.FindAll("tr.calsalor-group-row")[0].TextContent);

        cut.Find(".calsalor-group-pill__sil").Click();     // gruplama kalkar, kolon geri gelir
        Assert.Empty(cut.FindAll("tr.calsalor-group-row"));
        Assert.Single(cut.FindAll("th[data-col=Grup]"));
    }

    private byte[] Indirilen()
    {
        // Takes the latest download call. Argument 1 is the MIME type and argument 2 is the file
        // body in base64.
        var inv = JSInterop.Invocations["calsalorDownload"].Last();
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", inv.Arguments[1]);
        return Convert.FromBase64String((string)inv.Arguments[2]!);
    }

    [Fact]
    public void Excel_duz_disa_aktarma_filtreli_sirali_hucreleri_yazar()
    {
        var cut = Ciz();
        cut.Find("th[data-col=Tutar]").Click();
        cut.Find("tr.calsalor-filter-row th:nth-child(1) input").Input("ab");
        // Opens the export menu from the toolbar.
        cut.Find(".calsalor-grid-toolbar button:contains('⤓')").Click();
        cut.Find("button:contains('Excel (düz)')").Click();

        using var wb = new XLWorkbook(new MemoryStream(Indirilen()));
        var ws = wb.Worksheet("Liste");
        // The plain export keeps all four columns in grid order and writes the filtered rows
        // sorted by Tutar: ab1 (100), then AB3 (250.5). Tutar comes out as N2 text and Tarih in
        // its column format.
        Assert.Equal(["Kod", "Grup", "Tutar", "Tarih"], Enumerable.Range(1, 4).Select(c => ws.Cell(1, c).GetString()));
        Assert.Equal("ab1", ws.Cell(2, 1).GetString());
        Assert.Equal("AB3", ws.Cell(3, 1).GetString());
        Assert.Equal("250,50", ws.Cell(3, 3).GetString());
        Assert.Equal("02.01.2025", ws.Cell(3, 4).GetString());
        // Row 4 is empty because only the two filtered rows are written.
        Assert.True(ws.Cell(4, 1).IsEmpty());
    }

    [Fact]
    public void Excel_gruplu_disa_aktarma_sayi_hucreleri_ve_toplamlar()
    {
        var cut = Ciz(grup: true, varsayilanGrup: "Grup");
        cut.Find(".calsalor-grid-toolbar button:contains('⤓')").Click();
        cut.Find("button:contains('Excel (gruplu)')").Click();

        using var wb = new XLWorkbook(new MemoryStream(Indirilen()));
        var ws = wb.Worksheet(1);
        // The grouped export leaves out the Grup column that is being grouped.
        Assert.Equal(["Kod", "Tutar", "Tarih"], Enumerable.Range(1, 3).Select(c => ws.Cell(1, c).GetString()));
        Assert.Equal("Grup: X (2)", ws.Cell(2, 1).GetString());
        // Data cells in the grouped export are real numbers, not formatted text.
        Assert.Equal(100m, (decimal)ws.Cell(3, 2).GetDouble());
        Assert.Equal(XLDataType.Number, ws.Cell(3, 2).DataType);
        // Row 1 is the header. Group X takes rows 2–5: its header, two data rows and the Σ
        // subtotal. Group Y takes rows 6–9 the same way, so the grand total of 700.5 lands on row
        // 10.
        Assert.StartsWith("Σ", ws.Cell(5, 1).GetString());
        Assert.Equal(350.5, ws.Cell(5, 2).GetDouble());
        Assert.StartsWith("Genel toplam", ws.Cell(10, 1).GetString());
        Assert.Equal(700.5, ws.Cell(10, 2).GetDouble());
    }
}
