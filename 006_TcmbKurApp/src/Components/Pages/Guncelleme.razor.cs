using Calsalor.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Guncelleme;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Pages;

//
// Otomatik güncelleme TEŞHİS SAYFASI.
//
// Belirtiler `GuncellemeDurumOkuyucu` ile toplanır; `GuncellemeTeshisi` kararı
// `GuncellemeBelirtileri` üzerinde verir.
//
[Authorize(Policy = "AdminOnly")]
[Route("/guncelleme")]
public partial class Guncelleme : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    // Tanı: tüm belirtilerin yorumlanmış hali.
    private GuncellemeTanisi _tani = default!;

    // Ham belirtiler.
    private GuncellemeBelirtileri _belirtiler = new GuncellemeBelirtileri(false, false, false, null, null, null, null, null);

    // ----------------------------------------------------------------- ÇENGEL --

    protected override void OnInitialized() => Yukle();

    /// <summary>
    /// Also the Refresh button's handler, so symptoms are collected anew on every click; they must
    /// be gathered before the diagnosis, which is built from them.
    /// </summary>
    private void Yukle()
    {
        // Teşhis, `Topla()` ile alınan belirtilerin okunmasıdır.
        _belirtiler = new GuncellemeDurumOkuyucu().Topla();

        // The current time is passed in, so each reload judges the symptoms against the moment of
        // loading.
        _tani = GuncellemeTeshisi.Belirle(_belirtiler, DateTimeOffset.Now);
    }

    // ------------------------------------------------------------- GÖRÜNÜM --

    /// <summary>Chip rengi: sorunluysa vurgu rengi, iyiyse müsbet.</summary>
    private string Renk => _tani.Iyi ? "text-success" : "text-warning";

    /// <summary>Chip ikonu.</summary>
    private string Ikon => _tani.Iyi
        ? "bi-check-circle-fill"
        : "bi-exclamation-triangle-fill";

    /// <summary>Görev durumu, insan okunur.</summary>
    private string GorevMetni => _belirtiler.GorevVar is { } v
        ? (v ? L["Update.TaskYes"].Value : L["Update.TaskNo"].Value)
        : L["Update.Unknown"].Value;
    /// <summary>
    /// Null means the task's existence is unknown; it gets a neutral grey badge, matching the
    /// "Update.Unknown" text above.
    /// </summary>
    private string GorevRozet => _belirtiler.GorevVar switch
    {
        true  => "bg-success-subtle text-success",
        false => "bg-warning-subtle text-warning-emphasis",
        _     => "bg-secondary-subtle text-secondary",
    };
}
