/*
 * Modal folder browser that walks the server's own file system. With no current path it lists the
 * ready drives; otherwise it lists the visible subfolders of the current path. Ac is the one
 * routine that loads a folder: Ust, Git, the list buttons and the starting path all go through it.
 * On failure Ac keeps the previous listing and sets _hata, which Govde shows above the list. The
 * parent owns Open via two-way binding, and Sec reports a path through OnSelected before Kapat
 * closes the dialog. Nothing resets _yol on close, so reopening resumes at the last folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calsalor.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// Sunucu-tarafı klasör seçici — sunucunun sürücüleri ve klasörleri System.IO ile
/// doğrudan, ara HTTP katmanı olmadan taranır. Kullanım: &lt;CalsalorFolderPicker @bind-Open="_pickerAcik"
/// OnSelected="Sec" /&gt;.
/// </summary>
public class CalsalorFolderPicker : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string? BaslangicYolu { get; set; }
    [Parameter] public EventCallback<string?> OnSelected { get; set; }
    /// <summary>Sayfanın geçtiği etiketler; aynı Folder.* anahtarları burada L ile okunur.</summary>
    [Parameter] public CalsalorFolderPickerEtiketleri? Etiketler { get; set; }
    /// <summary>Yol kutusunda örnek olarak gösterilen yol.</summary>
    [Parameter] public string? Ornek { get; set; }

    /// <summary>
    /// Root paths of drives that reported ready at the latest parameter set while open.
    /// </summary>
    private List<string> _suruculer = new();
    /// <summary>
    /// Full paths of the subfolders of _yol; only the last segment is displayed.
    /// </summary>
    private List<string> _altlar = new();
    /// <summary>
    /// Null means the drive list is shown; it also disables the Up and Select buttons.
    /// </summary>
    private string? _yol;
    /// <summary>
    /// Text box contents; Ac overwrites it with each opened path, so the box follows navigation.
    /// </summary>
    private string _giris = "";
    /// <summary>
    /// Last error text; only a successful Ac clears it.
    /// </summary>
    private string? _hata;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The picker renders inside CalsalorModal; whether it is shown depends only on the Open
        // parameter.
        builder.OpenComponent<CalsalorModal>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Width", "620px");
        builder.AddComponentParameter(4, "Height", "520px");
        // Closing from the modal's own button also goes through Kapat, so the parent's bound Open
        // is updated too.
        builder.AddComponentParameter(5, "OnClose", EventCallback.Factory.Create(this, Kapat));
        builder.AddComponentParameter(6, "L_Close", L["Common.Close"].Value);
        // Body and Footer are this component's methods, so they render from its current fields on
        // every re-render.
        builder.AddComponentParameter(7, "Body", (RenderFragment)Govde);
        builder.AddComponentParameter(8, "Footer", (RenderFragment)Alt);
        builder.CloseComponent();
    }

    private void Govde(RenderTreeBuilder b)
    {
        // Araç çubuğu: üst klasör, yol girişi, git
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex align-items-center gap-2 mb-2");

        b.OpenElement(2, "button");
        b.AddAttribute(3, "class", "btn btn-sm btn-outline-secondary");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ust));
        // At the drive list there is no parent to go up to.
        b.AddAttribute(5, "disabled", _yol is null);
        b.AddAttribute(6, "title", L["Folder.Up"].Value);
        b.AddMarkupContent(7, "<i class=\"bi bi-arrow-90deg-up\"></i>");
        b.CloseElement();

        b.AddMarkupContent(8, "\r\n            ");

        b.OpenElement(9, "input");
        b.AddAttribute(10, "type", "text");
        b.AddAttribute(11, "class", "form-control form-control-sm font-monospace");
        b.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EnterGit));
        b.AddAttribute(13, "placeholder", Ornek ?? "C:\\LOGO\\TIGER3");
        b.AddAttribute(14, "value", BindConverter.FormatValue(_giris));
        // Updates _giris on every keystroke, so Git and EnterGit read the current text without
        // waiting for a change event.
        b.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _giris = v, _giris));
        // Tells the renderer that the oninput event keeps the value attribute in sync.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.AddMarkupContent(16, "\r\n            ");

        b.OpenElement(17, "button");
        b.AddAttribute(18, "class", "btn btn-sm btn-outline-secondary");
        b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Git));
        b.AddAttribute(20, "title", L["Folder.Go"].Value);
        b.AddMarkupContent(21, "<i class=\"bi bi-arrow-right\"></i>");
        b.CloseElement();

        b.CloseElement();

        if (_hata is not null)
        {
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "alert alert-warning py-1 px-2 small mb-2");
            b.AddContent(24, _hata);
            b.CloseElement();
        }

        // Liste: yol yoksa sürücüler, varsa alt klasörler
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "list-group list-group-flush border rounded");
        b.AddAttribute(27, "style", "max-height:330px;overflow:auto");
        if (_yol is null)
        {
            foreach (var d in _suruculer)
            {
                b.OpenElement(28, "button");
                b.AddAttribute(29, "type", "button");
                b.AddAttribute(30, "class", "list-group-item list-group-item-action d-flex align-items-center gap-2 py-1");
                // Clicking a drive opens its root directory.
                b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ac(d)));
                b.AddMarkupContent(32, "<i class=\"bi bi-device-hdd text-secondary\"></i>");
                b.OpenElement(33, "span");
                b.AddAttribute(34, "class", "font-monospace");
                b.AddContent(35, d);
                b.CloseElement();
                b.CloseElement();
            }
        }
        else
        {
            foreach (var d in _altlar)
            {
                b.OpenElement(36, "button");
                b.AddAttribute(37, "type", "button");
                b.AddAttribute(38, "class", "list-group-item list-group-item-action d-flex align-items-center gap-2 py-1");
                // A single click opens the folder; a double click selects it and closes the
                // dialog. The first click has already opened it and the list may have re-rendered
                // under the pointer, so the second click is ignored and the open folder is taken.
                b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => { if (e.Detail < 2) Ac(d); }));
                b.AddAttribute(40, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sec(_yol)));
                b.AddMarkupContent(41, "<i class=\"bi bi-folder-fill text-warning\"></i>");
                b.OpenElement(42, "span");
                // Shows only the last segment, for example "C:\LOGO\TIGER3" gives "TIGER3".
                b.AddContent(43, Path.GetFileName(d));
                b.CloseElement();
                b.CloseElement();
            }
            // The empty message appears only in folder view, not when no drives are ready.
            if (_altlar.Count == 0)
            {
                b.OpenElement(44, "div");
                b.AddAttribute(45, "class", "list-group-item text-muted small");
                b.AddContent(46, L["Folder.Empty"].Value);
                b.CloseElement();
            }
        }
        b.CloseElement();
    }

    private void Alt(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "me-auto small text-muted font-monospace text-truncate");
        b.AddAttribute(2, "style", "max-width:60%");
        // Empty at the drive list, so the footer shows nothing until a folder is opened.
        b.AddContent(3, _yol ?? "");
        b.CloseElement();

        b.AddMarkupContent(4, "\r\n        ");

        b.OpenElement(5, "button");
        b.AddAttribute(6, "class", "btn btn-outline-secondary");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Kapat));
        b.AddContent(8, L["Common.Cancel"].Value);
        b.CloseElement();

        b.AddMarkupContent(9, "\r\n        ");

        b.OpenElement(10, "button");
        b.AddAttribute(11, "class", "btn btn-primary");
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sec(_yol)));
        b.AddAttribute(13, "disabled", _yol is null);
        b.AddMarkupContent(14, "<i class=\"bi bi-check2 me-1\"></i>");
        b.AddContent(15, L["Folder.Select"].Value);
        b.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // While closed, nothing is scanned; every parameter set while open rescans the drives.
        if (!Open) return;
        _suruculer = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
        // The starting path is applied only when no folder is open yet; a missing path leaves the
        // drive list in place.
        if (_yol is null && !string.IsNullOrWhiteSpace(BaslangicYolu) && Directory.Exists(BaslangicYolu))
            Ac(BaslangicYolu);
    }

    private void Ac(string yol)
    {
        try
        {
            // The list is built in full before any field is assigned, so an exception leaves _yol,
            // _altlar and _giris unchanged. Hidden and system folders are dropped, and the rest
            // are sorted case-insensitively.
            _altlar = Directory.EnumerateDirectories(yol)
                .Where(d => (new DirectoryInfo(d).Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _yol = yol;
            _giris = yol;
            _hata = null;
        }
        catch (Exception ex)
        {
            // For example, an access-denied message appears above the list while the previous
            // folder stays shown.
            _hata = ex.Message;
        }
    }

    private void Ust()
    {
        if (_yol is null) return;
        // For "C:\LOGO" the parent is "C:\"; for a root the parent is null, and the view returns
        // to the drive list.
        var ust = Directory.GetParent(_yol);
        if (ust is null) { _yol = null; _altlar = new(); _giris = ""; return; }   // sürücülere dön
        Ac(ust.FullName);
    }

    private void Git()
    {
        // The text is trimmed before the check. A path that is not an existing directory shows the
        // localized not-found message, and the current listing stays as it is.
        if (!string.IsNullOrWhiteSpace(_giris) && Directory.Exists(_giris.Trim()))
            Ac(_giris.Trim());
        else
            _hata = L["Folder.NotFound"].Value;
    }

    private void EnterGit(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") Git();
    }

    private async Task Sec(string? yol)
    {
        // Guards the Select button and double clicks while no folder is open.
        if (yol is null) return;
        // The path is reported first, so the parent has it before the dialog closes.
        await OnSelected.InvokeAsync(yol);
        await Kapat();
    }

    private async Task Kapat()
    {
        // Setting Open here hides the modal on this render without waiting for the parent to pass
        // false back.
        Open = false;
        await OpenChanged.InvokeAsync(false);
    }
}
