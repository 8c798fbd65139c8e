/*
 * Shows an enrollment record. Each time parameters are set, it rebuilds a QR code image for the
 * pairing address. It also picks the alert class, icon, title and hint text from the record's
 * status. A null record or status falls through to each switch's default arm.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using QRCoder;
using TcmbKur.App.Lisans;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// KurulumKaydi bileseninin C# arka sinifi — parametreler, <c>[Inject]</c>
/// property'leri ve durum yardimcilari.
/// </summary>
public partial class KurulumKaydi
{
    [Parameter, EditorRequired] public KurulumKayitBilgisi Kayit { get; set; } = null!;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback Yenile { get; set; }

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private Calsalor.Blazor.ICalsalorMarkaBaglami Marka { get; set; } = null!;

    private string? _qrDataUrl;

    /// <summary>
    /// This runs on every parameter update, so a changed address produces a fresh QR. A null Kayit
    /// or a null address clears the image.
    /// </summary>
    protected override void OnParametersSet() =>
        _qrDataUrl = QrOlustur(Kayit?.EslesmeAdresi);

    /// <summary>Eslesme adresi icin SVG data-URL QR; adres yoksa null.</summary>
    private static string? QrOlustur(Uri? adres)
    {
        if (adres is null) return null;
        // ECC level Q lets the code still scan with roughly a quarter of it damaged.
        using var veri = QRCodeGenerator.GenerateQrCode(
            adres.AbsoluteUri, QRCodeGenerator.ECCLevel.Q);
        using var svg = new SvgQRCode(veri);
        // The argument is pixels per module, which sets the scale of the SVG.
        var svgMetni = svg.GetGraphic(4);
        // Base64 encoding lets the SVG text sit in a data URL without escaping its markup.
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svgMetni));
        return "data:image/svg+xml;base64," + base64;
    }

    /// <summary>
    /// Licensed and Trial share the info style. Pending, a null record and any other status fall to
    /// warning.
    /// </summary>
    private string AlertSinifi() => Kayit?.Durum switch
    {
        KurulumKayitDurumu.Licensed => "alert-info",
        KurulumKayitDurumu.Blocked => "alert-danger",
        KurulumKayitDurumu.Trial => "alert-info",
        _ => "alert-warning"
    };

    private string Ikon() => Kayit?.Durum switch
    {
        KurulumKayitDurumu.Blocked => "bi-shield-exclamation",
        KurulumKayitDurumu.Trial => "bi-hourglass-split",
        _ => "bi-link-45deg"
    };

    private string Baslik() => Kayit?.Durum switch
    {
        KurulumKayitDurumu.Licensed => L["Setup.Enrollment.Licensed"],
        KurulumKayitDurumu.Blocked => L["Setup.Enrollment.Blocked"],
        KurulumKayitDurumu.Trial => L["Setup.Enrollment.Trial"],
        _ => L["Setup.Enrollment.Pending"]
    };

    /// <summary>
    /// Blocked, Trial and a null record all get the generic hint.
    /// </summary>
    private string DurumIpuclari() => Kayit?.Durum switch
    {
        KurulumKayitDurumu.Pending => L["Setup.Enrollment.PendingHint"],
        KurulumKayitDurumu.Licensed => L["Setup.Enrollment.AssignedHint"],
        _ => L["Setup.Enrollment.Hint"]
    };
}
