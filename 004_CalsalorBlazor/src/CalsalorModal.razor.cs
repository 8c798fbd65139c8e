using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

/// <summary>
/// Sürüklenebilir modal pencere. Açıkken Escape, sayfa düzeyindeki calsalorModal koordinatörü
/// üzerinden <see cref="OnClose"/>'u tetikler (en üstteki pencere kapanır).
/// </summary>
public partial class CalsalorModal : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string? Title { get; set; }
    /// <summary>bootstrap-icons sınıfı ("bi " öneki olmadan), ör. "bi-search".</summary>
    [Parameter] public string? Icon { get; set; }
    /// <summary>CSS genişliği/yüksekliği, ör. "520px" ya da "min(960px,96vw)".</summary>
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Height { get; set; }
    [Parameter] public string L_Close { get; set; } = "Kapat";
    [Parameter] public RenderFragment? Body { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private DotNetObjectReference<CalsalorModal>? _self;
    private bool _escKayitli;

    /// <summary>
    /// Width "520px" with Height null gives "width:520px;". Values are inserted without checking.
    /// </summary>
    private string Boyut => (Width is null ? "" : "width:" + Width + ";") + (Height is null ? "" : "height:" + Height + ";");

    private Task KapatAsync() => OnClose.InvokeAsync();

    [JSInvokable]
    public Task EscKapat() => Open ? KapatAsync() : Task.CompletedTask;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Açılınca koordinatöre kaydolur, kapanınca kaydı siler; JS yoksa Escape yalnız çalışmaz.
        try
        {
            // Registration follows Open across renders. It registers once on opening and
            // unregisters once on closing.
            if (Open && !_escKayitli)
            {
                _self ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("calsalorModal.registerEsc", _self);
                // Set only after success, so a failed registration is retried on the next render.
                _escKayitli = true;
            }
            else if (!Open && _escKayitli)
            {
                // Cleared before the JS call, so a failing unregister is not retried on every
                // render.
                _escKayitli = false;
                await JS.InvokeVoidAsync("calsalorModal.unregisterEsc", _self);
            }
        }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { /* ön çizim: JS yok */ }
    }

    public async ValueTask DisposeAsync()
    {
        if (_escKayitli)
        {
            try { await JS.InvokeVoidAsync("calsalorModal.unregisterEsc", _self); }
            catch (JSException) { }
            catch (JSDisconnectedException) { }
        }
        // Disposed after unregistering, so the coordinator no longer holds a reference to it.
        _self?.Dispose();
    }
}
