/*
 * Shows the state of the Windows service "ERP TcmbKur" and lets the user install, start, stop,
 * restart or uninstall it from the page. On first load and after every action, RefreshAsync
 * queries WindowsServiceController on a worker thread, stores the result in _state and reports it
 * through StateChanged. The Can* properties read _state to decide which buttons are enabled.
 * Install and the in-process actions go through RunAsync, which sets the busy flag and turns the
 * controller's CommandResult or exception into a success or error message. When the panel is
 * served from inside the running service itself, stop, restart and uninstall are handed to Ayrik
 * instead, which starts the action elsewhere and navigates away with a full reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Calsalor.Blazor;
using Calsalor.Blazor.Servis;
using TcmbKur.App.Resources;
using TcmbKur.App.Setup;
using Microsoft.JSInterop;

namespace TcmbKur.App.Components.Shared;

public class ServiceControlPanel : ComponentBase
{
    /// <summary>
    /// Optional cascading dialog; when no ancestor supplies one, ConfirmAsync falls back to the
    /// browser's confirm().
    /// </summary>
    [CascadingParameter] private CalsalorConfirm? Confirm { get; set; }

    /// <summary>
    /// Servis durumu ilk yüklendiğinde ve her işlem (kur/başlat/durdur/...)
    /// sonrası güncellenince çağrılır. Host bunu dinleyip durum kartını günceller.
    /// </summary>
    [Parameter] public EventCallback<ServiceState> StateChanged { get; set; }

    /// <summary>
    /// Starts as Unknown and is only rewritten by RefreshAsync, so every button stays disabled
    /// until the first query returns.
    /// </summary>
    private ServiceState _state = ServiceState.Unknown;
    public ServiceState State => _state;
    private bool _busy;
    private string? _resultMessage;
    /// <summary>
    /// Picks the success or danger styling for _resultMessage; it only means something while
    /// _resultMessage is non-null.
    /// </summary>
    private bool _resultSuccess;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private Microsoft.AspNetCore.Hosting.Server.IServer Server { get; set; } = default!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;
    [Parameter] public bool ShowElevationNote { get; set; } = true;

    private bool CanInstall => _state == ServiceState.NotInstalled;
    /// <summary>
    /// True for every state except NotInstalled and Unknown, so a service that is paused or in a
    /// pending state can still be removed.
    /// </summary>
    private bool CanUninstall => _state is ServiceState.Running or ServiceState.Stopped or ServiceState.StartPending or ServiceState.StopPending or ServiceState.Paused;
    private bool CanStart => _state == ServiceState.Stopped;
    private bool CanStop => _state == ServiceState.Running;
    private bool CanRestart => _state is ServiceState.Running or ServiceState.Stopped;

    /// <summary>
    /// Uses the first address the server reports it is listening on; if the feature or its address
    /// list is missing, it falls back to the loopback default.
    /// </summary>
    private string ListenUrl => Server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
        ?.Addresses?.FirstOrDefault() ?? "http://127.0.0.1:5230";

    /// <summary>
    /// Sequence numbers are fixed per source position, including inside the conditional blocks, so
    /// Blazor can diff renders; a new element needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-3 mb-3 flex-wrap");
        builder.OpenComponent<CalsalorStatusPill>(2);
        builder.AddComponentParameter(3, "Modifier", Modifier(_state));
        builder.AddComponentParameter(4, "Label", Label(_state));
        builder.AddComponentParameter(5, "Title", L["Status.Label"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "small text-muted");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "fw-semibold font-monospace");
        builder.AddContent(11, "ERP TcmbKur");
        builder.CloseElement();
        builder.AddMarkupContent(12, " · ");
        builder.OpenElement(13, "code");
        builder.AddAttribute(14, "class", "small");
        builder.AddContent(15, ListenUrl);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-sm btn-outline-secondary ms-auto");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(20, "disabled", _busy);
        builder.AddAttribute(21, "title", L["Common.Refresh"].Value);
        builder.AddMarkupContent(22, "<i class=\"bi bi-arrow-clockwise\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // The action buttons, the self-hosted note and the busy/result alert exist only on
        // Windows, while the status row and the elevation note render on every OS.
        if (OperatingSystem.IsWindows())
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "d-flex flex-wrap gap-2 mb-3");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-outline-success");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            builder.AddAttribute(28, "disabled", _busy || !CanInstall);
            builder.AddAttribute(29, "title", CanInstall ? null : L["Service.Tip.AlreadyInstalled"].Value);
            builder.AddMarkupContent(30, "<i class=\"bi bi-plus-circle me-1\"></i>");
            builder.AddContent(31, L["Service.Install"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n        ");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-success");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAsync));
            builder.AddAttribute(36, "disabled", _busy || !CanStart);
            builder.AddAttribute(37, "title", CanStart ? null : L["Service.Tip.MustBeStopped"].Value);
            builder.AddMarkupContent(38, "<i class=\"bi bi-play-circle me-1\"></i>");
            builder.AddContent(39, L["Service.Start"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n        ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn btn-warning");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
            builder.AddAttribute(44, "disabled", _busy || !CanStop);
            builder.AddAttribute(45, "title", CanStop ? null : L["Service.Tip.NotRunning"].Value);
            builder.AddMarkupContent(46, "<i class=\"bi bi-stop-circle me-1\"></i>");
            builder.AddContent(47, L["Service.Stop"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n        ");

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-info");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAsync));
            builder.AddAttribute(52, "disabled", _busy || !CanRestart);
            builder.AddAttribute(53, "title", CanRestart ? null : L["Service.Tip.MustBeInstalled"].Value);
            builder.AddMarkupContent(54, "<i class=\"bi bi-arrow-repeat me-1\"></i>");
            builder.AddContent(55, L["Service.Restart"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n        ");

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn btn-outline-danger");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UninstallAsync));
            builder.AddAttribute(60, "disabled", _busy || !CanUninstall);
            builder.AddAttribute(61, "title", CanUninstall ? null : L["Service.Tip.NotInstalled"].Value);
            builder.AddMarkupContent(62, "<i class=\"bi bi-trash me-1\"></i>");
            builder.AddContent(63, L["Service.Uninstall"].Value);
            builder.CloseElement();

            builder.CloseElement();

            // SelfHosted also depends on _state being Running, so this note appears only while the
            // panel is being served by the running service.
            if (SelfHosted)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "form-text mb-3");
                builder.AddMarkupContent(66, "<i class=\"bi bi-info-circle me-1\"></i>");
                builder.AddContent(67, L["Service.Self.Note"].Value);
                builder.CloseElement();
            }

            // While an action is running, the spinner replaces any earlier result; RunAsync also
            // clears the message before it starts.
            if (_busy)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "alert alert-info d-flex align-items-center gap-2 py-2 mb-3");
                builder.AddMarkupContent(70, "<div class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></div>\r\n            ");
                builder.OpenElement(71, "span");
                builder.AddContent(72, L["Service.Working"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_resultMessage != null)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "alert " + (_resultSuccess ? "alert-success" : "alert-danger") + " py-2 mb-3 small");
                builder.OpenElement(75, "i");
                builder.AddAttribute(76, "class", "bi " + (_resultSuccess ? "bi-check-circle" : "bi-exclamation-triangle") + " me-1");
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n            ");
                builder.OpenElement(78, "strong");
                builder.AddContent(79, L["Service.Result"].Value);
                builder.AddContent(80, ":");
                builder.CloseElement();
                builder.AddContent(81, " ");
                builder.AddContent(82, _resultMessage);
                builder.CloseElement();
            }
        }

        // Rendered whenever the parameter is true, independent of the OS check above.
        if (ShowElevationNote)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "border-start border-warning border-4 rounded bg-body-secondary p-3 small");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "fw-semibold mb-1");
            builder.AddMarkupContent(87, "<i class=\"bi bi-shield-lock me-1 text-warning\"></i>");
            builder.AddContent(88, L["Service.SetupCommand"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n        ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "text-muted mb-2");
            builder.AddContent(92, L["Service.ElevatedNote"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n        ");
            builder.OpenElement(94, "code");
            builder.AddAttribute(95, "class", "user-select-all");
            builder.AddContent(96, "TcmbKur.App.exe");
            builder.AddContent(97, " setup");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The initial query also raises StateChanged once, so the host receives a state even
        // before the user does anything.
        await RefreshAsync();
    }

    /// <summary>
    /// On non-Windows hosts no query is made, _state keeps its current value, and StateChanged is
    /// still raised. A missing controller or any exception from the query both yield Unknown.
    /// Task.Run moves the query off the render thread.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var svc = ServiceProvider.GetService<WindowsServiceController>();
                _state = svc == null ? ServiceState.Unknown
                    : await Task.Run(() => svc.Query("ERP TcmbKur"));
            }
        }
        catch { _state = ServiceState.Unknown; }
        // Raised on every refresh, including the one RunAsync makes from its finally block, so the
        // host sees the state after each action.
        await StateChanged.InvokeAsync(_state);
    }

    /// <summary>
    /// The service is registered to start this same executable with the panel's current listen URL,
    /// with the Production environment flag appended. The same URL is also passed as Urls.
    /// </summary>
    private ServiceDefinition BuildDef()
    {
        var url = ListenUrl;
        var binPath = WindowsServiceController.BuildBinPath(Environment.ProcessPath, url)
            + " --environment Production";
        return new ServiceDefinition(
            ServiceName: "ERP TcmbKur",
            BinPath: binPath,
            DisplayName: "ERP TcmbKur - Logo ERP TCMB Kur Servisi",
            Description: "Logo ERP için TCMB kur servisi: günlük döviz kurlarını indirir, Logo kur tablolarına yazar, e-posta ile raporlar. Blazor yönetim paneli.",
            Urls: url);
    }

    /// <summary>
    /// Shared path for the actions that call the controller directly: it shows progress, runs the
    /// action on a worker thread and stores a message. It always ends by clearing _busy and
    /// re-querying the state. The render after the event handler completes then shows the result
    /// alert and the new button states.
    /// </summary>
    private async Task RunAsync(Func<WindowsServiceController, CommandResult> action)
    {
        if (!OperatingSystem.IsWindows()) return;
        _busy = true;
        _resultMessage = null;
        // Without this explicit render, the busy spinner would only appear after the first await
        // that actually yields.
        StateHasChanged(); // spinner'ı hemen göster (Task.Run olmadan render atlanmasın)
        try
        {
            var svc = ServiceProvider.GetService<WindowsServiceController>();
            // The early return still passes through finally, so _busy is cleared and the state is
            // refreshed.
            if (svc == null) { _resultSuccess = false; _resultMessage = L["Service.NotAvailable"]; return; }
            var res = await Task.Run(() => action(svc));
            if (res.Success)
            {
                _resultSuccess = true;
                // Example: with StdOut "  done\r\n" the message becomes the localized Ok text
                // followed by " — done"; a blank StdOut adds nothing.
                _resultMessage = L["Service.Ok"] + (string.IsNullOrWhiteSpace(res.StdOut) ? "" : " — " + res.StdOut.Trim());
            }
            else
            {
                // Output and error text are joined before matching. For example, ExitCode 2 with
                // empty StdOut and StdErr "failed" gives text "failed" and the message "ExitCode=2
                // failed".
                var text = (res.StdOut + " " + res.StdErr).Trim();
                // Exit code 5, or "Access" or "denied" in any letter case, swaps the raw output
                // for the localized access-denied text.
                bool access = res.ExitCode == 5
                           || text.Contains("Access", StringComparison.OrdinalIgnoreCase)
                           || text.Contains("denied", StringComparison.OrdinalIgnoreCase);
                _resultSuccess = false;
                _resultMessage = access
                    ? L["Service.AccessDenied"]
                    : $"ExitCode={res.ExitCode} {text}";
            }
        }
        catch (Exception ex)
        {
            // Thrown errors get the same access check on their message, plus the two numeric
            // codes. Any other message is shown as it is.
            var msg = ex.Message;
            bool access = msg.Contains("Access", StringComparison.OrdinalIgnoreCase)
                       || msg.Contains("denied", StringComparison.OrdinalIgnoreCase)
                       || msg.Contains("1314") // ERROR_PRIVILEGE_NOT_HELD
                       || msg.Contains("740"); // ERROR_ELEVATION_REQUIRED
            _resultSuccess = false;
            _resultMessage = access ? L["Service.AccessDenied"] : msg;
        }
        finally
        {
            _busy = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Install and start have no confirmation and never use the self-hosted path, because those
    /// buttons are only enabled while the service is not running.
    /// </summary>
    private Task InstallAsync() => RunAsync(svc => svc.Install(BuildDef()));
    private Task StartAsync() => RunAsync(svc => svc.Start("ERP TcmbKur"));

    // Panel, yönettiği servisin içinde çalışıyorsa işlemler ayrı süreçle yürütülür.
    private bool SelfHosted => ServisBekleme.IsSelfHosted()
        && _state == ServiceState.Running;

    /// <summary>
    /// The self-hosted branch uses its own warning text but the same title and button. On
    /// confirmation, Ayrik navigates away, so RunAsync is not reached.
    /// </summary>
    private async Task StopAsync()
    {
        if (SelfHosted)
        {
            if (!await ConfirmAsync(L["Service.Self.Stop"], L["Service.Confirm.StopTitle"], L["Service.Confirm.StopOk"], danger: true)) return;
            Ayrik(CalsalorAyrikServisKomutu.Islem.Durdur);
            return;
        }
        if (!await ConfirmAsync(L["Service.Confirm.Stop"], L["Service.Confirm.StopTitle"], L["Service.Confirm.StopOk"], danger: true)) return;
        // Returning false from the dialog leaves the state and message untouched.
        await RunAsync(svc => svc.Stop("ERP TcmbKur"));
    }

    /// <summary>
    /// Same shape as StopAsync, except the confirmation is not styled as dangerous.
    /// </summary>
    private async Task RestartAsync()
    {
        if (SelfHosted)
        {
            if (!await ConfirmAsync(L["Service.Self.Restart"], L["Service.Confirm.RestartTitle"], L["Service.Confirm.RestartOk"], danger: false)) return;
            Ayrik(CalsalorAyrikServisKomutu.Islem.YenidenBaslat);
            return;
        }
        if (!await ConfirmAsync(L["Service.Confirm.Restart"], L["Service.Confirm.RestartTitle"], L["Service.Confirm.RestartOk"], danger: false)) return;
        await RunAsync(svc => svc.Restart("ERP TcmbKur"));
    }

    /// <summary>
    /// Both branches ask with danger styling; only the message text differs between the self-hosted
    /// and in-process cases.
    /// </summary>
    private async Task UninstallAsync()
    {
        if (SelfHosted)
        {
            if (!await ConfirmAsync(L["Service.Self.Uninstall"], L["Service.Confirm.UninstallTitle"], L["Service.Confirm.UninstallOk"], danger: true)) return;
            Ayrik(CalsalorAyrikServisKomutu.Islem.Kaldir);
            return;
        }
        if (!await ConfirmAsync(L["Service.Confirm.Uninstall"], L["Service.Confirm.UninstallTitle"], L["Service.Confirm.UninstallOk"], danger: true)) return;
        await RunAsync(svc => svc.Uninstall("ERP TcmbKur"));
    }

    /// <summary>
    /// İşlemi harici süreçle başlatır ve tarayıcıyı bekleme sayfasına yönlendirir;
    /// bekleme sayfası geri dönülecek yol olarak mevcut sayfayı alır.
    /// </summary>
    private void Ayrik(CalsalorAyrikServisKomutu.Islem islem)
    {
        // _busy is not set here, and a failure only sets the result message, which shows once the
        // handler's render runs.
        try
        {
            ServisBekleme.Calistir(islem, "ERP TcmbKur");
            var relative = Nav.ToBaseRelativePath(Nav.Uri);
            // forceLoad makes the browser do a full page load instead of client-side routing.
            Nav.NavigateTo(ServisBekleme.Sayfa(islem, "/" + relative.Split('?')[0], "ERP TcmbKur"), forceLoad: true);
        }
        catch (Exception ex)
        {
            _resultSuccess = false;
            _resultMessage = ex.Message;
        }
    }

    /// <summary>
    /// Returns true only when the user confirms. The fallback joins title and message with a blank
    /// line in a single browser dialog, and that dialog has no separate button labels or danger
    /// styling.
    /// </summary>
    private async Task<bool> ConfirmAsync(string message, string title, string ok, bool danger)
    {
        if (Confirm is not null)
            return await Confirm.AskAsync(message, title, ok, L["Common.Cancel"], danger: danger);
        return await JS.InvokeAsync<bool>("confirm", title + "\n\n" + message);
    }

    // Servis yaşam döngüsü duruma göre badge rengi + etiket.
    private string Label(ServiceState s) => s switch
    {
        ServiceState.Running => L["Service.Running"],
        ServiceState.Stopped => L["Service.Stopped"],
        ServiceState.NotInstalled => L["Service.NotInstalled"],
        ServiceState.StartPending => L["Service.StartPending"],
        ServiceState.StopPending => L["Service.StopPending"],
        ServiceState.Paused => L["Service.Paused"],
        _ => L["Service.Unknown"]
    };
    /// <summary>
    /// NotInstalled, Paused and any unlisted state share the "unknown" style; both pending states
    /// share "pending".
    /// </summary>
    private static string Modifier(ServiceState s) => s switch
    {
        ServiceState.Running => "running",
        ServiceState.Stopped => "stopped",
        ServiceState.NotInstalled => "unknown",
        ServiceState.StartPending or ServiceState.StopPending => "pending",
        _ => "unknown"
    };
}
