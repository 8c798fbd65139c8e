/*
 * Shows a modal confirmation dialog and hands the answer back as a task. AskAsync fills in the
 * texts, makes the dialog visible and returns a task that Answer completes when a button, the
 * backdrop, a key or the JavaScript Escape coordinator responds. After each render the component
 * registers itself with calsalorModal for Escape while it is visible and removes the registration
 * once it is hidden. If registration throws a JSException, the dialog's own onkeydown handler
 * takes over Escape from then on. Focus goes to one of the two buttons once per question.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Calsalor.Blazor;

public class CalsalorConfirm : ComponentBase, IAsyncDisposable
{
    [Inject] private IServiceProvider? Services { get; set; }
    [Inject] private IJSRuntime? JS { get; set; }

    /// <summary>
    /// Resolved only once, on the first AskAsync, and reused for every later question.
    /// </summary>
    private CalsalorDiyalogEtiketleri? _diEtiket;
    private string _title   = "";
    private string _message = "";
    private string _okText  = "";
    private string _cancelText = "";
    /// <summary>
    /// While this is false, BuildRenderTree emits nothing at all.
    /// </summary>
    private bool _visible;
    private bool _danger;
    /// <summary>
    /// Holds the pending question; Answer sets it to null once that question is answered.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;
    private ElementReference _dialogRef;
    private ElementReference _okBtnRef;
    private ElementReference _cancelBtnRef;
    /// <summary>
    /// Set by AskAsync and cleared after focusing, so focus moves only on the first render of each
    /// question.
    /// </summary>
    private bool _needFocus;

    /// <summary>Doğrudan inline etiket ezimi.</summary>
    [Parameter] public string? L_Confirm { get; set; }
    [Parameter] public string? L_Yes { get; set; }
    [Parameter] public string? L_Cancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_visible)
            return;

        // A click on the backdrop answers false, the same as the cancel button.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-mdrag-backdrop");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Answer(false)));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\r\n    ");

        builder.OpenElement(4, "div");
        // When _danger is false the class string keeps a trailing space, which is harmless in
        // HTML.
        builder.AddAttribute(5, "class", "calsalor-confirm " + (_danger ? "calsalor-confirm--danger" : ""));
        builder.AddAttribute(6, "role", "alertdialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-label", _title);
        builder.AddAttribute(9, "tabindex", "-1");
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(11, r => _dialogRef = r);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "calsalor-confirm__head");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "calsalor-confirm__icon");
        builder.AddAttribute(16, "aria-hidden", "true");
        builder.AddContent(17, _danger ? "⚠" : "?");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n            ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "calsalor-confirm__title");
        builder.AddContent(21, _title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "calsalor-confirm__body");
        builder.AddContent(25, _message);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "calsalor-confirm__foot");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(32, "data-calsalor-onay", "vazgec");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Answer(false)));
        builder.AddElementReferenceCapture(34, r => _cancelBtnRef = r);
        builder.AddContent(35, _cancelText);
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n            ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "btn " + (_danger ? "btn-danger" : "btn-primary") + " btn-sm");
        builder.AddAttribute(40, "data-calsalor-onay", "evet");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Answer(true)));
        builder.AddElementReferenceCapture(42, r => _okBtnRef = r);
        builder.AddContent(43, _okText);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Sor. Evet → true. Escape / backdrop / Hayır → false.</summary>
    public Task<bool> AskAsync(string message, string? title = null,
        string? okText = null, string? cancelText = null, bool danger = false)
    {
        // If a question is still open, its caller gets false before the new question replaces it.
        _tcs?.TrySetResult(false);

        _diEtiket ??= CalsalorDiyalogEtiketleri.DiDen(Services);

        _message    = message;
        // Order of precedence is the argument, then the parameter, then the injected labels; with
        // title null and L_Confirm set to "Sil?", the title becomes "Sil?".
        _title      = title ?? L_Confirm ?? _diEtiket.OnayBasligi(danger);
        _okText     = okText ?? L_Yes ?? _diEtiket.EvetMetni(danger);
        _cancelText = cancelText ?? L_Cancel ?? _diEtiket.Vazgec;
        _danger     = danger;
        _visible    = true;
        _needFocus  = true;
        _tcs        = new TaskCompletionSource<bool>();
        StateHasChanged();
        return _tcs.Task;
    }

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // While the coordinator owns Escape, a local Escape is ignored, so one key press cannot
        // answer twice.
        if (e.Key == "Escape" && !_escYedek)
            return;

        // A null result means the key carries no answer and is ignored.
        var c = CalsalorConfirmKlavye.TusCevabi(e.Key, _danger);
        if (c is { } k)
            Answer(k);
    }

    /// <summary>
    /// Escape — body seviyesi koordinatör üzerinden. Modal gerçekten
    /// açıksa cevapla; kapalıyken gelen Escape sessizce yutulur.
    /// </summary>
    [JSInvokable]
    public Task EscKapat()
    {
        if (_visible)
        {
            var c = CalsalorConfirmKlavye.TusCevabi("Escape", _danger);
            if (c is { } k)
                Answer(k);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only while this component is registered with calsalorModal.
    /// </summary>
    private bool _escKayitli;
    /// <summary>
    /// Once set it is never cleared, so registration is not retried and OnKeyDown handles Escape.
    /// </summary>
    private bool _escYedek;
    /// <summary>
    /// Created once and reused for every register and unregister call; only DisposeAsync disposes
    /// it.
    /// </summary>
    private DotNetObjectReference<CalsalorConfirm>? _self;

    private async Task EscKaydiniSilAsync()
    {
        // The flag is cleared before the JS call, so the next question can register again even if
        // this call fails. Failures are swallowed because the circuit or the reference may already
        // be gone.
        _escKayitli = false;
        if (_self is null) return;
        try { await JS!.InvokeVoidAsync("calsalorModal.unregisterEsc", _self); }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The registration is removed before the object reference is disposed, so the coordinator
    /// never keeps a dead reference. A question still pending is answered false, as a second
    /// AskAsync would.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _tcs?.TrySetResult(false);
        // Unregistering comes first so that JavaScript never holds a reference that has already
        // been disposed.
        if (_escKayitli)
            await EscKaydiniSilAsync();
        _self?.Dispose();
    }

    private void Answer(bool result)
    {
        // Unregistering is fire-and-forget here, because Answer runs synchronously.
        if (_escKayitli)
            _ = EscKaydiniSilAsync();
        _visible = false;
        var tcs = _tcs;
        // The field is set to null before the task completes. A continuation that calls AskAsync
        // again at once then keeps its new source instead of losing it.
        _tcs = null;
        tcs?.TrySetResult(result);
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This check runs after every render, so registration happens on the first render of each
        // new question.
        if (_visible && !_escKayitli && !_escYedek)
        {
            _self ??= DotNetObjectReference.Create(this);
            try
            {
                await JS!.InvokeVoidAsync("calsalorModal.registerEsc", _self);
                _escKayitli = true;
            }
            catch (JSException)
            {
                _escYedek = true;
            }
        }
        else if (!_visible && _escKayitli)
        {
            await EscKaydiniSilAsync();
        }

        if (_needFocus && _visible)
        {
            _needFocus = false;
            // The danger flag decides whether the cancel button or the confirm button gets focus
            // first.
            var odak = CalsalorConfirmKlavye.IlkOdakVazgec(_danger) ? _cancelBtnRef : _okBtnRef;
            try
            {
                // Focus errors are ignored, because the element may already be gone after a quick
                // answer.
                await odak.FocusAsync();
            }
            catch
            {
            }
        }
    }

}
