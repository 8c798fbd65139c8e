/*
 * Keeps a nullable date in sync with typed text and a browser calendar. Both inputs are parsed by
 * Coz and passed to AyarlaAsync, which raises ValueChanged only when the date actually changes.
 * The calendar is attached once after render through JS interop and detached on disposal.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

/// <summary>
/// Tek tarih kutusu (gg.aa.yyyy). Tarayıcıda flatpickr takvimi (calsalorDate.attach) bağlanır;
/// elle yazılan tarih de kabul edilir.
/// </summary>
public partial class CalsalorDate : ComponentBase
{
    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public string Placeholder { get; set; } = "gg.aa.yyyy";
    [Parameter] public bool Disabled { get; set; }

    private static readonly string[] Bicimler = ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"];
    private ElementReference _el;
    private DotNetObjectReference<CalsalorDate>? _self;
    private bool _bagli;

    private Task Degisti(ChangeEventArgs e) => AyarlaAsync(Coz(e.Value?.ToString()));

    /// <summary>Takvimden seçilen "yyyy-MM-dd" ("" = temizlendi).</summary>
    [JSInvokable]
    public Task OnDatePicked(string key, bool isFrom, string iso) => AyarlaAsync(Coz(iso));

    /// <summary>
    /// Empty or unparseable text becomes null, so clearing the box and typing nonsense both report
    /// no date. For example, "5.3.2024" matches d.M.yyyy and gives 5 March 2024 at midnight.
    /// </summary>
    private static DateTime? Coz(string? s) =>
        DateTime.TryParseExact(s?.Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;

    private Task AyarlaAsync(DateTime? d) => d == Value ? Task.CompletedTask : ValueChanged.InvokeAsync(d);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // _bagli stays false after a disconnect or prerender error, so the attach is retried on
        // the next render. A JSException counts as attached, so a failing script is not called
        // again.
        if (_bagli) return;
        try
        {
            _self ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("calsalorDate.attach", _el, _self, Id ?? "", true,
                Value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            _bagli = true;
        }
        catch (JSException) { _bagli = true; }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_bagli)
        {
            try { await JS.InvokeVoidAsync("calsalorDate.detach", _el); }
            catch (JSException) { }
            catch (JSDisconnectedException) { }
        }
        _self?.Dispose();
    }
}
