/*
 * Label sets for the grid, date range, confirm dialog, lookup, error card and folder picker, each
 * a record whose property initializers hold Turkish defaults and a shared Varsayilan instance. The
 * Coz factories build a fresh set from an IStringLocalizer, one key per label, through Yerel.Al.
 * Yerel.Al falls back to the matching default when a resource is missing, so a partial resource
 * file still gives a complete set. CalsalorYerelGridEtiketKaynagi serves the grid set as a DI
 * source. The dialog set reads its own source from the service provider and falls back to
 * defaults.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Calsalor.Blazor;

/// <summary>Grid arayüz etiketleri; varsayılanlar Türkçe.</summary>
public sealed record CalsalorGridEtiketleri
{
    /// <summary>
    /// Shared instance holding every initializer default. Coz reads each fallback from it, and its
    /// init-only properties cannot change after construction.
    /// </summary>
    public static CalsalorGridEtiketleri Varsayilan { get; } = new();

    /// <summary>
    /// Init-only, so a localized set is filled once in an object initializer; Coz maps each grid
    /// property to its own Grid.* key, such as Grid.Group here.
    /// </summary>
    public string Grupla { get; init; } = "Grupla";
    public string Kolonlar { get; init; } = "Kolonlar";
    public string Gruplama { get; init; } = "Gruplama";
    public string GruplamaIpucu { get; init; } = "Gruplamak için kolon başlığını buraya sürükleyin";
    public string GrupCipBaslik { get; init; } = "Sürükleyerek sırala, seviyeyi daralt/genişlet";
    public string Genislet { get; init; } = "Tümünü genişlet";
    public string Daralt { get; init; } = "Tümünü daralt";
    public string ExcelDuz { get; init; } = "Excel (düz)";
    public string ExcelGrup { get; init; } = "Excel (gruplu)";
    public string Yazdir { get; init; } = "Yazdır / PDF";
    public string Kayit { get; init; } = "kayıt";
    public string Filtre { get; init; } = "Filtre";
    public string GenelToplam { get; init; } = "Genel toplam";
    public string Tumu { get; init; } = "Tümü";
    public string Bos { get; init; } = "(boş)";
    public string SetFiltre { get; init; } = "Değer filtresi";
    public string TarihBas { get; init; } = "Başlangıç";
    public string TarihBit { get; init; } = "Bitiş";
    public string TarihFiltre { get; init; } = "Tarih filtresi";
    public string TarihTemizle { get; init; } = "Temizle";
    public string Ara { get; init; } = "Ara...";
    public string Gorunumler { get; init; } = "Görünümler";
    public string GorunumYok { get; init; } = "Kayıtlı görünüm yok";
    public string GorunumKaydet { get; init; } = "Kaydet";
    public string GorunumFarkliKaydet { get; init; } = "Farklı kaydet";
    public string GorunumAdi { get; init; } = "Görünüm adı";
    public string GorunumAdlandir { get; init; } = "Yeniden adlandır";
    public string GorunumVarsayilan { get; init; } = "Varsayılan";
    public string GorunumSifirla { get; init; } = "Varsayılana sıfırla";
    /// <summary>
    /// Unlike the other grid labels, Tamam and Vazgec are read from Common.Ok and Common.Cancel
    /// rather than from a Grid.* key.
    /// </summary>
    public string Tamam { get; init; } = "Tamam";
    public string Vazgec { get; init; } = "Vazgeç";
    public string GorunumHata { get; init; } = "Görünüm işlemi başarısız oldu.";
    public string GorunumAdCakisma { get; init; } = "Bu adla bir görünüm zaten var.";
    /// <summary>{0} = görünüm adı.</summary>
    public string GorunumSilOnay { get; init; } = "'{0}' görünümü silinsin mi?";
    public string GorunumSil { get; init; } = "Sil";

    /// <summary>Grid.* anahtarlarından; kaynakta olmayan anahtar varsayılanı korur.</summary>
    public static CalsalorGridEtiketleri Coz(IStringLocalizer L) => new()
    {
        Grupla = Yerel.Al(L, "Grid.Group", Varsayilan.Grupla),
        Kolonlar = Yerel.Al(L, "Grid.Columns", Varsayilan.Kolonlar),
        Gruplama = Yerel.Al(L, "Grid.Grouping", Varsayilan.Gruplama),
        GruplamaIpucu = Yerel.Al(L, "Grid.GroupHint", Varsayilan.GruplamaIpucu),
        GrupCipBaslik = Yerel.Al(L, "Grid.GroupChipTitle", Varsayilan.GrupCipBaslik),
        Genislet = Yerel.Al(L, "Grid.ExpandAll", Varsayilan.Genislet),
        Daralt = Yerel.Al(L, "Grid.CollapseAll", Varsayilan.Daralt),
        ExcelDuz = Yerel.Al(L, "Grid.ExcelFlat", Varsayilan.ExcelDuz),
        ExcelGrup = Yerel.Al(L, "Grid.ExcelGrouped", Varsayilan.ExcelGrup),
        Yazdir = Yerel.Al(L, "Grid.Print", Varsayilan.Yazdir),
        Kayit = Yerel.Al(L, "Grid.Records", Varsayilan.Kayit),
        Filtre = Yerel.Al(L, "Grid.Filter", Varsayilan.Filtre),
        GenelToplam = Yerel.Al(L, "Grid.GrandTotal", Varsayilan.GenelToplam),
        Tumu = Yerel.Al(L, "Grid.All", Varsayilan.Tumu),
        Bos = Yerel.Al(L, "Grid.Empty", Varsayilan.Bos),
        SetFiltre = Yerel.Al(L, "Grid.SetFilter", Varsayilan.SetFiltre),
        TarihBas = Yerel.Al(L, "Grid.DateFrom", Varsayilan.TarihBas),
        TarihBit = Yerel.Al(L, "Grid.DateTo", Varsayilan.TarihBit),
        TarihFiltre = Yerel.Al(L, "Grid.DateFilter", Varsayilan.TarihFiltre),
        TarihTemizle = Yerel.Al(L, "Grid.DateClear", Varsayilan.TarihTemizle),
        Ara = Yerel.Al(L, "Grid.Search", Varsayilan.Ara),
        Gorunumler = Yerel.Al(L, "Grid.Views", Varsayilan.Gorunumler),
        GorunumYok = Yerel.Al(L, "Grid.NoViews", Varsayilan.GorunumYok),
        GorunumKaydet = Yerel.Al(L, "Grid.SaveView", Varsayilan.GorunumKaydet),
        GorunumFarkliKaydet = Yerel.Al(L, "Grid.SaveViewAs", Varsayilan.GorunumFarkliKaydet),
        GorunumAdi = Yerel.Al(L, "Grid.ViewName", Varsayilan.GorunumAdi),
        GorunumAdlandir = Yerel.Al(L, "Grid.RenameView", Varsayilan.GorunumAdlandir),
        GorunumVarsayilan = Yerel.Al(L, "Grid.DefaultView", Varsayilan.GorunumVarsayilan),
        GorunumSifirla = Yerel.Al(L, "Grid.ResetView", Varsayilan.GorunumSifirla),
        Tamam = Yerel.Al(L, "Common.Ok", Varsayilan.Tamam),
        Vazgec = Yerel.Al(L, "Common.Cancel", Varsayilan.Vazgec),
        GorunumHata = Yerel.Al(L, "Grid.ViewError", Varsayilan.GorunumHata),
        GorunumAdCakisma = Yerel.Al(L, "Grid.ViewNameTaken", Varsayilan.GorunumAdCakisma),
        GorunumSilOnay = Yerel.Al(L, "Grid.DeleteViewConfirm", Varsayilan.GorunumSilOnay),
        GorunumSil = Yerel.Al(L, "Grid.DeleteView", Varsayilan.GorunumSil),
    };
}

/// <summary>Grid etiketlerini uygulamanın yerelleştiricisinden (Grid.* anahtarları) veren DI kaynağı.</summary>
public sealed class CalsalorYerelGridEtiketKaynagi(IStringLocalizer L) : ICalsalorGridEtiketKaynagi
{
    /// <summary>
    /// Builds a new set on every call, so the labels reflect whatever the localizer returns at that
    /// moment; nothing is cached.
    /// </summary>
    public CalsalorGridEtiketleri Getir() => CalsalorGridEtiketleri.Coz(L);
}

/// <summary>Hızlı tarih aralığı etiketleri.</summary>
public sealed record CalsalorAralikEtiketleri
{
    /// <summary>
    /// Shared default set, also the fallback for each Range.* key in Coz.
    /// </summary>
    public static CalsalorAralikEtiketleri Varsayilan { get; } = new();

    public string Baslik { get; init; } = "Tarih aralığı";
    public string Bugun { get; init; } = "Bugün";
    public string BuHafta { get; init; } = "Bu hafta";
    public string BuAy { get; init; } = "Bu ay";
    public string BuYil { get; init; } = "Bu yıl";
    public string Tumu { get; init; } = "Tümü";
    public string TumKayitlar { get; init; } = "Tüm kayıtlar";

    /// <summary>
    /// Only the four named members get their own label. Every other value, including one cast from
    /// an out-of-range int, hits the discard arm and returns Tumu.
    /// </summary>
    public string Etiket(CalsalorAralik a) => a switch
    {
        CalsalorAralik.Bugun => Bugun,
        CalsalorAralik.BuHafta => BuHafta,
        CalsalorAralik.BuAy => BuAy,
        CalsalorAralik.BuYil => BuYil,
        _ => Tumu,
    };

    /// <summary>Range.* anahtarlarından; kaynakta olmayan anahtar varsayılanı korur.</summary>
    public static CalsalorAralikEtiketleri Coz(IStringLocalizer L) => new()
    {
        Baslik = Yerel.Al(L, "Range.Label", Varsayilan.Baslik),
        Bugun = Yerel.Al(L, "Range.Today", Varsayilan.Bugun),
        BuHafta = Yerel.Al(L, "Range.ThisWeek", Varsayilan.BuHafta),
        BuAy = Yerel.Al(L, "Range.ThisMonth", Varsayilan.BuAy),
        BuYil = Yerel.Al(L, "Range.ThisYear", Varsayilan.BuYil),
        Tumu = Yerel.Al(L, "Range.All", Varsayilan.Tumu),
        TumKayitlar = Yerel.Al(L, "Range.AllRecords", Varsayilan.TumKayitlar),
    };
}

/// <summary>Onay diyaloğu etiketleri.</summary>
public sealed record CalsalorDiyalogEtiketleri
{
    /// <summary>
    /// This set has no Coz factory; localized values come only from a registered
    /// ICalsalorDiyalogEtiketKaynagi read by DiDen.
    /// </summary>
    public static CalsalorDiyalogEtiketleri Varsayilan { get; } = new();

    public string Onay { get; init; } = "Onay";
    public string Dikkat { get; init; } = "Dikkat";
    public string Evet { get; init; } = "Evet";
    public string EvetTehlikeli { get; init; } = "Evet, devam et";
    public string Vazgec { get; init; } = "Vazgeç";

    /// <summary>
    /// With the defaults, danger true gives the warning wording: OnayBasligi(true) returns "Dikkat"
    /// and EvetMetni(true) returns "Evet, devam et".
    /// </summary>
    public string OnayBasligi(bool danger) => danger ? Dikkat : Onay;
    public string EvetMetni(bool danger) => danger ? EvetTehlikeli : Evet;

    /// <summary>DI'daki kaynak, yoksa varsayılanlar.</summary>
    public static CalsalorDiyalogEtiketleri DiDen(IServiceProvider? sp) =>
        sp?.GetService<ICalsalorDiyalogEtiketKaynagi>()?.Getir() ?? Varsayilan;
}

/// <summary>Seçici (lookup) etiketleri.</summary>
public sealed record CalsalorLookupEtiketleri
{
    /// <summary>
    /// No Coz factory or DI helper here, so these labels differ from the defaults only when a
    /// caller builds a set with an object initializer.
    /// </summary>
    public static CalsalorLookupEtiketleri Varsayilan { get; } = new();

    public string Pasif { get; init; } = "pasif";
    public string Sec { get; init; } = "Seçiniz";
    public string Temizle { get; init; } = "Temizle";
    public string Gozat { get; init; } = "Gözat";
    public string Kapat { get; init; } = "Kapat";
    public string AraIpucu { get; init; } = "Ara...";
    public string Ipucu { get; init; } = "Seçmek için satıra tıklayın.";
    public string PasifleriGoster { get; init; } = "Pasifleri göster";
}

/// <summary>Hata kartı etiketleri (404/403/500…).</summary>
public sealed record CalsalorHataEtiketleri
{
    /// <summary>
    /// Chosen per HTTP status code; the static Ton and Ikon need no instance, while Baslik and
    /// Mesaj pick from this instance's texts.
    /// </summary>
    public static CalsalorHataEtiketleri Varsayilan { get; } = new();

    public string Kimlik { get; init; } = "Hata kimliği";
    public string AnaSayfa { get; init; } = "Ana sayfa";
    public string Bulunamadi { get; init; } = "Sayfa bulunamadı";
    public string BulunamadiMesaj { get; init; } = "Aradığınız sayfa yok ya da taşınmış.";
    public string Yetkisiz { get; init; } = "Erişim yok";
    public string YetkisizMesaj { get; init; } = "Bu sayfayı görme yetkiniz yok.";
    public string Hata { get; init; } = "Beklenmeyen hata";
    public string HataMesaj { get; init; } = "İşlem sırasında bir hata oluştu. Lütfen tekrar deneyin.";

    /// <summary>Kart rengi: 4xx uyarı, diğerleri hata.</summary>
    public static string Ton(int kod) => kod is >= 400 and < 500 ? "uyari" : "hata";

    /// <summary>
    /// 401 and 403 share the lock icon, and any other code falls to the octagon icon. For example,
    /// 418 gets the octagon icon while Ton(418) still returns "uyari".
    /// </summary>
    public static string Ikon(int kod) => kod switch
    {
        404 => "bi-signpost-split",
        401 or 403 => "bi-shield-lock",
        _ => "bi-exclamation-octagon",
    };

    /// <summary>
    /// Groups codes the same way as Ikon: 404 gives Bulunamadi, 401 or 403 gives Yetkisiz, and
    /// every other code, such as 400 or 500, gives Hata.
    /// </summary>
    public string Baslik(int kod) => kod switch { 404 => Bulunamadi, 401 or 403 => Yetkisiz, _ => Hata };
    /// <summary>
    /// Matches Baslik case for case, so a card's title and message always come from the same group;
    /// both switches must change together.
    /// </summary>
    public string Mesaj(int kod) => kod switch { 404 => BulunamadiMesaj, 401 or 403 => YetkisizMesaj, _ => HataMesaj };
}

/// <summary>Klasör seçici etiketleri.</summary>
public sealed record CalsalorFolderPickerEtiketleri
{
    /// <summary>
    /// Coz maps five of these labels to Folder.* keys and Kapat to Common.Close.
    /// </summary>
    public static CalsalorFolderPickerEtiketleri Varsayilan { get; } = new();

    public string Ust { get; init; } = "Üst klasör";
    public string Git { get; init; } = "Git";
    public string Bos { get; init; } = "Alt klasör yok";
    public string Bulunamadi { get; init; } = "Klasör bulunamadı";
    public string Sec { get; init; } = "Bu klasörü seç";
    public string Kapat { get; init; } = "Kapat";

    /// <summary>Folder.* anahtarlarından; kaynakta olmayan anahtar varsayılanı korur.</summary>
    public static CalsalorFolderPickerEtiketleri Coz(IStringLocalizer L) => new()
    {
        Ust = Yerel.Al(L, "Folder.Up", Varsayilan.Ust),
        Git = Yerel.Al(L, "Folder.Go", Varsayilan.Git),
        Bos = Yerel.Al(L, "Folder.Empty", Varsayilan.Bos),
        Bulunamadi = Yerel.Al(L, "Folder.NotFound", Varsayilan.Bulunamadi),
        Sec = Yerel.Al(L, "Folder.Select", Varsayilan.Sec),
        Kapat = Yerel.Al(L, "Common.Close", Varsayilan.Kapat),
    };
}

/// <summary>
/// Lookup helper used by every Coz factory in this file.
/// </summary>
internal static class Yerel
{
    /// <summary>
    /// Only ResourceNotFound triggers the fallback, so a resource that exists with an empty value
    /// is returned as empty. A missing key's Value is normally the key name itself, which is why
    /// the flag is checked rather than the text.
    /// </summary>
    internal static string Al(IStringLocalizer L, string anahtar, string varsayilan)
    {
        var s = L[anahtar];
        return s.ResourceNotFound ? varsayilan : s.Value;
    }
}
