/*
 * Shows log file contents to administrators. The user picks a log source, a file within it, an
 * optional search text and a line limit, and every change reruns one loader. That loader lists the
 * source's files, settles on a selected file and reads its lines. All display state (file list,
 * lines, shown path, error message) lives in fields that BuildRenderTree only reads. Source and
 * file are tracked by key and file name, so a selection that no longer exists falls back to the
 * first available entry, and I/O or permission failures become a warning banner instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;
using TcmbKur.App.Services;

namespace TcmbKur.App.Components.Pages;

/// <summary>
/// Log Dosyaları — KAYNAĞI seç → DOSYAYI seç → istersen ARA → kaç SATIR istediğini seç.
/// Her değişiklik listeyi hemen yeniden okur; Yenile düğmesi aynı okumayı tekrarlar.
/// </summary>
// İçerik (log satırları) yalnız admin'e açıktır.
[Authorize(Policy = "AdminOnly")]
[Route("/log-dosyalari")]
public class LogDosyalari : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = default!;

    /// <summary>
    /// The initial source is the first entry of GunlukKaynaklari.Tumu, so that list must not be
    /// empty when the page is created.
    /// </summary>
    private string _kaynak = GunlukKaynaklari.Tumu[0].Anahtar;
    /// <summary>
    /// Null means no explicit file choice; Yukle then picks the source's first file and writes its
    /// name back here.
    /// </summary>
    private string? _dosya;
    /// <summary>
    /// Search text handed to GunlukOkuyucu.Oku; null until something has been entered.
    /// </summary>
    private string? _ara;
    /// <summary>
    /// Line limit handed to Oku; it starts at VarsayilanSatir and changes only through the
    /// line-count select.
    /// </summary>
    private int _enFazla = GunlukOkuyucu.VarsayilanSatir;
    private IReadOnlyList<FileInfo> _dosyalar = Array.Empty<FileInfo>();
    private IReadOnlyList<string> _satirlar = Array.Empty<string>();
    private string _yol = "";
    /// <summary>
    /// Localized read-error text; it is cleared at the start of every load, so an old error never
    /// outlives a later successful read.
    /// </summary>
    private string? _hata;

    /// <summary>
    /// Loads once at creation so the first render already has files and lines.
    /// </summary>
    protected override void OnInitialized() => Yukle();

    /// <summary>
    /// A null value keeps the current source. The file choice is cleared because file names belong
    /// to the previous source, which lets Yukle pick the new source's first file.
    /// </summary>
    private void KaynakDegisti(ChangeEventArgs e)
    {
        _kaynak = e.Value?.ToString() ?? _kaynak;
        _dosya = null;
        Yukle();
    }

    private void DosyaDegisti(ChangeEventArgs e) { _dosya = e.Value?.ToString(); Yukle(); }
    /// <summary>
    /// An emptied search box arrives as an empty string rather than null and is passed on to Oku as
    /// it is.
    /// </summary>
    private void AraDegisti(ChangeEventArgs e) { _ara = e.Value?.ToString(); Yukle(); }
    /// <summary>
    /// Text that does not parse as an integer leaves the previous limit in place, but the list is
    /// still reloaded.
    /// </summary>
    private void SatirDegisti(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var n)) _enFazla = n; Yukle(); }

    /// <summary>
    /// Runs the whole sequence synchronously on each call: resolve the source, list its files,
    /// choose a file, then read. An unknown key falls back to the first source, and with no files
    /// the lines are emptied and no read is attempted.
    /// </summary>
    private void Yukle()
    {
        _hata = null;
        GunlukKaynagi k = GunlukKaynaklari.Bul(_kaynak) ?? GunlukKaynaklari.Tumu[0];
        _dosyalar = GunlukOkuyucu.Dosyalar(k);
        // Example: if the chosen file has disappeared from the list, no name matches and the first
        // listed file is taken; with an empty list secili stays null.
        FileInfo? secili = _dosyalar.FirstOrDefault(d => d.Name == _dosya) ?? _dosyalar.FirstOrDefault();
        _dosya = secili?.Name;
        // Dosya yoksa başlıkta aranan klasör + desen gösterilir.
        _yol = secili?.FullName ?? Path.Combine(k.Klasor ?? GunlukOkuyucu.Klasor, k.Desen);
        if (secili == null)
        {
            _satirlar = Array.Empty<string>();
            return;
        }
        // Only IOException and UnauthorizedAccessException are caught; they clear the lines and
        // put the formatted message in _hata, while any other exception propagates out of the
        // caller.
        try { _satirlar = GunlukOkuyucu.Oku(secili, _enFazla, _ara); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _satirlar = Array.Empty<string>(); _hata = string.Format(L["Logs.File.ReadError"].Value, ex.Message); }
    }

    /// <summary>
    /// Integer division truncates: 1536 bytes gives 1 KB, 3,000,000 bytes gives 2 MB, and anything
    /// under 1024 is shown in bytes.
    /// </summary>
    private static string Boyut(long b) => b >= 1024 ? (b >= 1024 * 1024 ? $"{b / 1048576} MB" : $"{b / 1024} KB") : $"{b} B";

    /// <summary>
    /// Only reads the fields that Yukle set. The handlers are bound through EventCallback.Factory,
    /// so the component re-renders after each callback updates the state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(baslik =>
        {
            baslik.AddContent(2, L["Logs.File.Title"].Value);
            baslik.AddMarkupContent(3, " — ");
            baslik.AddContent(4, L["App.Title"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        // Sayfa başlığı
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "calsalor-page-head mb-3");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "calsalor-page-title");
        builder.AddMarkupContent(11, "<i class=\"ti ti-file-text me-2 text-secondary\"></i>");
        builder.AddContent(12, L["Logs.File.Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "calsalor-page-sub");
        builder.AddContent(16, L["Logs.File.Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n");

        // Filtre çubuğu
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card calsalor-card mb-3");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card-body py-2 px-3 d-flex flex-wrap align-items-center gap-3");

        // Kaynak
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "form-label mb-0 small text-muted");
        builder.AddAttribute(26, "for", "lg-kaynak");
        builder.AddContent(27, L["Logs.File.Source"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "id", "lg-kaynak");
        builder.AddAttribute(31, "class", "form-select form-select-sm");
        builder.AddAttribute(32, "style", "min-width:190px");
        // Bound to the stored key so the current source stays selected across re-renders.
        builder.AddAttribute(33, "value", _kaynak);
        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, KaynakDegisti));
        foreach (GunlukKaynagi kaynak in GunlukKaynaklari.Tumu)
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", kaynak.Anahtar);
            builder.AddContent(37, L[kaynak.AdAnahtari].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");

        // Dosya
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "class", "form-label mb-0 small text-muted");
        builder.AddAttribute(43, "for", "lg-dosya");
        builder.AddContent(44, L["Logs.File.File"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n            ");
        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "id", "lg-dosya");
        builder.AddAttribute(48, "class", "form-select form-select-sm");
        builder.AddAttribute(49, "style", "min-width:230px");
        // Holds the name Yukle settled on, so the select shows the file actually being read even
        // after a fallback.
        builder.AddAttribute(50, "value", _dosya);
        builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, DosyaDegisti));
        foreach (FileInfo dosya in _dosyalar)
        {
            builder.OpenElement(52, "option");
            builder.AddAttribute(53, "value", dosya.Name);
            builder.AddContent(54, dosya.Name);
            builder.AddContent(55, " (");
            builder.AddContent(56, Boyut(dosya.Length));
            builder.AddContent(57, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n        ");

        // Arama
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(61, "label");
        builder.AddAttribute(62, "class", "form-label mb-0 small text-muted");
        builder.AddAttribute(63, "for", "lg-ara");
        builder.AddContent(64, L["Logs.File.Search"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n            ");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "id", "lg-ara");
        builder.AddAttribute(68, "class", "form-control form-control-sm");
        builder.AddAttribute(69, "style", "min-width:220px");
        builder.AddAttribute(70, "value", _ara);
        builder.AddAttribute(71, "placeholder", L["Logs.File.SearchHint"].Value);
        builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AraDegisti));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n        ");

        // Satır sayısı
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(76, "label");
        builder.AddAttribute(77, "class", "form-label mb-0 small text-muted");
        builder.AddAttribute(78, "for", "lg-satir");
        builder.AddContent(79, L["Logs.File.Lines"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n            ");
        builder.OpenElement(81, "select");
        builder.AddAttribute(82, "id", "lg-satir");
        builder.AddAttribute(83, "class", "form-select form-select-sm");
        builder.AddAttribute(84, "style", "width:100px");
        builder.AddAttribute(85, "value", _enFazla);
        builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SatirDegisti));
        // The fixed choices are 100, 300, 1000 and 5000; SatirDegisti stores whichever one is
        // picked.
        foreach (int adet in new[] { 100, 300, 1000, 5000 })
        {
            builder.OpenElement(87, "option");
            builder.AddAttribute(88, "value", adet);
            builder.AddContent(89, adet);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n        ");

        // Yenile
        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "class", "btn btn-sm btn-outline-secondary ms-auto");
        // Calls Yukle with the current selections, rereading the file list and lines without
        // changing any choice.
        builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Yukle));
        builder.AddMarkupContent(94, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
        builder.AddContent(95, L["Common.Refresh"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Present only after a failed read; the lines area below then shows the empty-state text,
        // because the failed read cleared _satirlar.
        if (_hata != null)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "alert alert-warning py-2 px-3 mb-3 small d-flex align-items-center gap-2");
            builder.AddMarkupContent(98, "<i class=\"bi bi-exclamation-triangle-fill\"></i>");
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "text-break");
            builder.AddContent(101, _hata);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Satırlar
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card calsalor-card calsalor-dock-fill");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "card-header py-2 px-3 d-flex flex-wrap align-items-center gap-2 small");
        builder.AddMarkupContent(106, "<i class=\"bi bi-folder2-open text-muted\"></i>\n        ");
        builder.OpenElement(107, "code");
        builder.AddAttribute(108, "class", "text-break");
        builder.AddContent(109, _yol);
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n        ");
        builder.OpenElement(111, "span");
        builder.AddAttribute(112, "class", "badge bg-secondary-subtle text-secondary ms-auto");
        // The count is of the lines Oku returned for the current limit and search.
        builder.AddContent(113, string.Format(L["Logs.File.Count"].Value, _satirlar.Count));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n    ");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "card-body p-0 overflow-auto");
        if (_satirlar.Count == 0)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "text-muted small p-3");
            builder.AddContent(119, L["Logs.File.Empty"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(120, "pre");
            builder.AddAttribute(121, "class", "mb-0 p-3 small font-monospace text-break");
            builder.AddAttribute(122, "style", "white-space:pre-wrap");
            // Lines are joined with newlines and added as text content, so log text is encoded
            // rather than interpreted as markup; pre-wrap keeps the line breaks while wrapping
            // long lines.
            builder.AddContent(123, string.Join("\n", _satirlar));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
