/*
 * Renders a read-only status pill for the Windows service "ERP TcmbKur". The state is queried
 * once, on a worker thread, when the component initializes, and there is no later refresh. On
 * non-Windows hosts, without a registered controller, or on any query error, it stays Unknown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Calsalor.Blazor;
using TcmbKur.App.Resources;
using TcmbKur.App.Setup;

namespace TcmbKur.App.Components.Shared;

public class ServiceStatusPill : ComponentBase
{
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = default!;

    private ServiceState _state = ServiceState.Unknown;
    /// <summary>
    /// Both values are recomputed from _state on each render, so only _state has to be updated.
    /// </summary>
    private string _label => GetLabel(_state);
    private string _modifier => GetModifier(_state);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CalsalorStatusPill>(0);
        builder.AddComponentParameter(1, "Modifier", _modifier);
        builder.AddComponentParameter(2, "Label", _label);
        builder.AddComponentParameter(3, "Title", L["Status.Label"].Value);
        builder.CloseComponent();
    }

    /// <summary>
    /// No StateHasChanged call is needed: Blazor renders again after OnInitializedAsync completes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var svc = ServiceProvider.GetService<WindowsServiceController>();
                if (svc != null)
                    _state = await Task.Run(() => svc.Query("ERP TcmbKur"));
            }
        }
        catch { _state = ServiceState.Unknown; }
    }

    private string GetLabel(ServiceState s) => s switch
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
    /// Unlike the panel's mapping, Paused here shows the "pending" style.
    /// </summary>
    private static string GetModifier(ServiceState s) => s switch
    {
        ServiceState.Running => "running",
        ServiceState.Stopped => "stopped",
        ServiceState.NotInstalled => "unknown",
        ServiceState.StartPending => "pending",
        ServiceState.StopPending => "pending",
        ServiceState.Paused => "pending",
        _ => "unknown"
    };
}
