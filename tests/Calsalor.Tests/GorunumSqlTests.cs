/*
 * Tests saved grid views against a SQL store. Each test instance starts a TdsSunucu on its own
 * temp folder, creates the GridDb database over a plain SqlConnection, and points every
 * CalsalorSqlGridSablonDeposu built by Depo at that database. One test drives a rendered
 * CalsalorGrid through sorting, filtering, saving and starring a view. It then renders new grids
 * to check that the default view comes back for the same user and stays hidden from another user.
 * The other test calls the store directly. Dispose clears the connection pools before it stops the
 * server and deletes the folder.
 */
using Bunit;
using Calsalor.Blazor;
using Calsalor.Blazor.Data;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace Calsalor.Tests;

/// <summary>Kaydedilmiş grid görünümleri: SQL deposu, SQL Server stand-in'i (stubs/SqlServer) üzerinde.</summary>
public sealed class GorunumSqlTests : BunitContext
{
    /// <summary>
    /// A Guid in the folder name keeps each instance's server files apart; Dispose removes the
    /// folder.
    /// </summary>
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "calsalor-sql-" + Guid.NewGuid().ToString("N"));
    private readonly TdsSunucu _sunucu;
    private readonly string _cs;

    public GorunumSqlTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Görünüm kaydı SQL'e gidip döner; yüklü makinede bir saniyelik varsayılan bekleme yetmez.
        DefaultWaitTimeout = TimeSpan.FromSeconds(30);
        _sunucu = new TdsSunucu(_klasor, "sa", "Gizli.Parola1", 0);
        // The database has to exist before _cs names it, so this first connection uses the
        // server-level connection string and is disposed right after.
        using (var cn = new SqlConnection(_sunucu.BaglantiDizesi()))
        {
            cn.Open();
            using var k = new SqlCommand("CREATE DATABASE GridDb", cn);
            k.ExecuteNonQuery();
        }
        _cs = _sunucu.BaglantiDizesi("GridDb");
    }

    /// <summary>
    /// Each call builds a new store over the same database. The third argument resolves the current
    /// user, so stores built with different names see separate view lists, which the first test
    /// relies on.
    /// </summary>
    private CalsalorSqlGridSablonDeposu Depo(string kullanici) =>
        new(() => _cs, "TCMBKUR", _ => ValueTask.FromResult<string?>(kullanici));

    private IRenderedComponent<CalsalorGrid<Satir>> Ciz(ICalsalorGridSablonDeposu depo)
    {
        var cut = Render<CalsalorGrid<Satir>>(p => p
            .Add(x => x.Items, new List<Satir>
            {
                new("ab1", "X", 100m, new DateTime(2025, 1, 1)),
                new("cd2", "Y", 300m, new DateTime(2025, 1, 3)),
                new("AB3", "X", 250.5m, new DateTime(2025, 1, 2)),
            })
            .Add(x => x.Columns, new List<CalsalorColumn<Satir>>
            {
                new() { Key = "Kod", Title = "Kod", Text = s => s.Kod },
                new() { Key = "Tutar", Title = "Tutar", Type = GridColType.Number, Text = s => s.Tutar.ToString(), Value = s => s.Tutar },
            })
            .Add(x => x.GridKey, "kurlar").Add(x => x.SablonDeposu, depo));
        // İlk çizimden sonra açılış görünümü depodan okunup yeniden çizilir; o bitince kullanılır.
        cut.WaitForState(() => cut.RenderCount > 1);
        return cut;
    }

    private static List<string> Kodlar(IRenderedComponent<CalsalorGrid<Satir>> cut) =>
        cut.FindAll("tr.calsalor-data-row").Select(r => r.QuerySelector("td")!.TextContent.Trim()).ToList();

    // Depo işleri çizimleri başka iş parçacığından tetikler: bul + tetikle tek seferde.
    private static void Tikla(IRenderedComponent<CalsalorGrid<Satir>> cut, string css)
    {
        // Waiting first covers markup that only appears after a store round-trip, such as the view
        // list or the name box.
        cut.WaitForElement(css);
        cut.InvokeAsync(() => cut.Find(css).Click()).GetAwaiter().GetResult();
    }

    [Fact]
    public void Kaydedilen_varsayilan_gorunum_yeni_acilista_sql_deposundan_uygulanir()
    {
        var cut = Ciz(Depo("ali"));
        Tikla(cut, "th[data-col=Tutar]");
        Tikla(cut, "th[data-col=Tutar]");                             // azalan
        cut.InvokeAsync(() => cut.Find("tr.calsalor-filter-row th:nth-child(1) input").Input("b")).GetAwaiter().GetResult();
        Tikla(cut, "button:contains('Görünümler')");
        Tikla(cut, "button:contains('Farklı kaydet')");
        cut.InvokeAsync(() => cut.Find(".calsalor-gorunum-alt input").Input("Büyükten küçüğe")).GetAwaiter().GetResult();
        Tikla(cut, ".calsalor-gorunum-alt button:contains('Tamam')");
        cut.WaitForAssertion(() => Assert.Contains("Büyükten küçüğe", cut.Find("button:contains('Görünümler')").TextContent));

        Tikla(cut, "button:contains('Görünümler')");
        Tikla(cut, "button[title=Varsayılan]");
        cut.WaitForAssertion(() => Assert.Equal("★", cut.Find("button[title=Varsayılan]").TextContent));

        // Aynı kullanıcının yeni açılışı: varsayılan görünüm (sıra + filtre) kendiliğinden gelir.
        var ikinci = Ciz(Depo("ali"));
        // The Kod filter "b" matches case-insensitively and keeps ab1 and AB3. Descending Tutar
        // puts 250.5 before 100, which gives AB3 and then ab1.
        ikinci.WaitForAssertion(() => Assert.Equal(["AB3", "ab1"], Kodlar(ikinci)));
        Assert.Equal("b", ikinci.Find("tr.calsalor-filter-row th:nth-child(1) input").GetAttribute("value"));
        // Başka kullanıcı görmez.
        var baska = Ciz(Depo("veli"));
        Tikla(baska, "button:contains('Görünümler')");
        baska.WaitForAssertion(() => Assert.Contains("Kayıtlı görünüm yok", baska.Markup));
    }

    [Fact]
    public async Task Ayni_adla_kayit_gunceller_baska_gorunumun_adina_yeniden_adlandirma_cakisir()
    {
        var depo = Depo("ali");
        var a = await depo.KaydetAsync("kurlar", "A", "{}", false);
        var a2 = await depo.KaydetAsync("kurlar", "A", "{\"arama\":\"x\"}", true);
        var b = await depo.KaydetAsync("kurlar", "B", "{}", false);
        // Saving under an existing name updates that view in place, keeping its Id but taking the
        // new state JSON and the default flag.
        Assert.Equal(a.Id, a2.Id);
        var liste = await depo.ListeleAsync("kurlar");
        Assert.Equal(["A", "B"], liste.Select(s => s.Ad));
        Assert.True(liste[0].Varsayilan);
        Assert.Equal("x", CalsalorGridDurumJson.Oku(liste[0].DurumJson)!.Arama);
        // Renaming B to "a" clashes with A, so name comparison ignores case.
        await Assert.ThrowsAsync<CalsalorGridSablonAdCakismasi>(() => depo.YenidenAdlandirAsync("kurlar", b.Id, "a"));
        await depo.VarsayilanYapAsync("kurlar", b.Id);
        // Making B the default moves the flag away from A.
        Assert.Equal([false, true], (await depo.ListeleAsync("kurlar")).Select(s => s.Varsayilan));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled connections can stay open after their SqlConnection objects are disposed, so they
        // are cleared before the server is stopped and its folder removed.
        SqlConnection.ClearAllPools();
        _sunucu.Dispose();
        // Only IOException is swallowed, so a locked file does not fail the test run.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }
}
