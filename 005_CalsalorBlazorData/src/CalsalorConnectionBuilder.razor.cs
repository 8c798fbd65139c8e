/*
 * Renders a form that builds SQL Server connection settings, either as structured fields or as one
 * raw connection-string textarea, and keeps the host's bindings in step with it. OnParametersSet
 * copies Value, ConnectionString, RawValue and AdvancedRaw into private fields only when they
 * differ from the last value it saw or emitted, so the host's echo of an edit never overwrites
 * what is being typed. Each structured edit updates one field and calls Emit, which clears test
 * state, rebuilds the parts with Current and raises ValueChanged, plus ConnectionStringChanged in
 * string mode. Test and Discover probe CurrentForProbe's parts through the host delegates or
 * SqlConnectionProbe, and the badge, datalist and error line render the stored outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Calsalor.Blazor.Data;

/// <summary>
/// MSSQL connection builder (Data family). Bind with <c>@bind-Value</c> (or <c>@bind-ConnectionString</c>). The builder writes the
/// normalized parts to <see cref="Value"/> and fires <c>ValueChanged</c>.
///
/// Two editing modes:
///  • Structured (default): Server / Port / Database / Auth (Windows ⇄ SQL) / Encrypt / TrustServerCertificate / Timeout.
///  • Advanced: toggle to edit a raw connection string (<see cref="RawValue"/>).
///
/// Tools: Test connection and a Discover datalist filled from the server.
/// "TestFunc/DiscoverFunc" are optional delegates so hosts (or tests) can swap the probe implementation.
/// </summary>
public class CalsalorConnectionBuilder : ComponentBase
{
    /// <summary>
    /// In Value mode the fields are reseeded only when a different instance arrives
    /// (ReferenceEquals), so a host must pass a new object to force a reload, while echoing back
    /// the instance Emit produced causes no reseed.
    /// </summary>
    [Parameter] public SqlConnectionParts Value { get; set; } = SqlConnectionParts.Empty;
    [Parameter] public EventCallback<SqlConnectionParts> ValueChanged { get; set; }

    /// <summary>
    /// Optional raw connection-string entry. When bound, the structured fields compose into it on every edit,
    /// and changes from the host are parsed back into the fields.
    /// </summary>
    [Parameter] public string? ConnectionString { get; set; }
    /// <summary>
    /// Having a handler here switches the component into string mode (see StringMode), where
    /// ConnectionString rather than Value drives seeding.
    /// </summary>
    [Parameter] public EventCallback<string> ConnectionStringChanged { get; set; }
    /// <summary>Shows the "empty keeps the current password" hints (the stored password is not sent back to the form).</summary>
    [Parameter] public bool PasswordMasked { get; set; }
    /// <summary>
    /// Hides the Discover button, the status badge and the Test button; the advanced toggle is
    /// always shown.
    /// </summary>
    [Parameter] public bool ShowTools { get; set; } = true;
    /// <summary>
    /// Read only when it changes, so a host that doesn't bind AdvancedRawChanged still lets the
    /// user's own toggle stand.
    /// </summary>
    [Parameter] public bool AdvancedRaw { get; set; }
    [Parameter] public EventCallback<bool> AdvancedRawChanged { get; set; }

    /// <summary>
    /// Adopted into the textarea only when RawValueChanged has a handler and the value differs from
    /// the last one seen or emitted.
    /// </summary>
    [Parameter] public string RawValue { get; set; } = "";
    [Parameter] public EventCallback<string> RawValueChanged { get; set; }
    /// <summary>Connection-test implementation; default uses <see cref="SqlConnectionProbe"/>.</summary>
    [Parameter] public Func<SqlConnectionParts, Task<CalsalorConnectionTestResult>>? TestFunc { get; set; }
    /// <summary>Database-discovery implementation; default uses <see cref="SqlConnectionProbe"/>.</summary>
    [Parameter] public Func<SqlConnectionParts, Task<IReadOnlyList<string>>>? DiscoverFunc { get; set; }
    /// <summary>Hook host: true = test passed, false = failed, null = state reset (input changed).</summary>
    [Parameter] public EventCallback<bool?> TestStateChanged { get; set; }
    // ---- i18n ----
    [Parameter] public string L_Server { get; set; } = "Sunucu";
    [Parameter] public string L_Port { get; set; } = "Port";
    [Parameter] public string L_Database { get; set; } = "Veritabanı";
    [Parameter] public string L_Auth { get; set; } = "Kimlik Doğrulama";
    [Parameter] public string L_AuthWindows { get; set; } = "Windows Kimlik Doğrulaması";
    [Parameter] public string L_AuthSql { get; set; } = "SQL Server Kimlik Doğrulaması";
    [Parameter] public string L_Username { get; set; } = "Kullanıcı Adı";
    [Parameter] public string L_Password { get; set; } = "Parola";
    [Parameter] public string L_PasswordKeep { get; set; } = "Boş bırakırsan mevcut parola korunur";
    [Parameter] public string L_Encrypt { get; set; } = "Şifreleme (Encrypt)";
    [Parameter] public string L_TrustCert { get; set; } = "Sunucu sertifikasına güven";
    [Parameter] public string L_Timeout { get; set; } = "Bağlantı zaman aşımı (sn)";
    [Parameter] public string L_Preview { get; set; } = "Oluşan dize";
    [Parameter] public string L_Advanced { get; set; } = "Gelişmiş: bağlantı dizesini elle düzenle";
    [Parameter] public string L_AdvancedEditNote { get; set; } = "Düzenlemede ham dize parolayı içermez (güvenlik). SQL kimlik doğrulaması kullanıyorsan parolayı dizeye ekle.";
    [Parameter] public string L_Test { get; set; } = "Bağlantıyı Test Et";
    [Parameter] public string L_Discover { get; set; } = "Veritabanlarını getir";
    [Parameter] public string L_Untested { get; set; } = "Test edilmedi";
    [Parameter] public string L_TestOk { get; set; } = "Bağlantı başarılı";
    [Parameter] public string L_TestFail { get; set; } = "Bağlantı hatası";
    /// <summary>
    /// Passed to string.Format with the discovered count as {0}; because the call sits inside
    /// DiscoverAsync's try, any FormatException from the template ends up in the catch and is shown
    /// as a failed test.
    /// </summary>
    [Parameter] public string L_Found { get; set; } = "{0} veritabanı bulundu.";
    /// <summary>
    /// Per-instance prefix of eight hex characters, so element ids such as "kmpconn-1a2b3c4d-dbs",
    /// "-enc", "-trust" and "-adv" stay distinct when several builders share a page.
    /// </summary>
    private readonly string _id = "kmpconn-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// These fields are what the form renders and what Current composes from; parameters reach them
    /// only through Seed.
    /// </summary>
    private string _server = "", _database = "", _username = "", _password = "";
    private int? _port;
    private SqlAuthMode _auth = SqlAuthMode.Windows;
    private bool _encrypt = true, _trust = true;
    private int? _timeout;
    /// <summary>
    /// Last parts seen from the host or emitted by Emit, compared by reference to detect a new
    /// Value.
    /// </summary>
    private SqlConnectionParts? _seeded;
    /// <summary>
    /// Last connection string seen or emitted in string mode, compared by value to detect a new
    /// ConnectionString.
    /// </summary>
    private string? _seededString;
    private bool _advanced;
    /// <summary>
    /// Last AdvancedRaw seen, so a change from the host can be told apart from an unchanged
    /// parameter.
    /// </summary>
    private bool _advancedSeed;
    /// <summary>
    /// _raw is the textarea text; _rawSeed is the last RawValue seen or emitted, used the same way
    /// as _seededString.
    /// </summary>
    private string _raw = "", _rawSeed = "";
    /// <summary>
    /// True while a probe runs; it disables both tool buttons and swaps their icons to an
    /// hourglass.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Tri-state test outcome: null means untested, true passed, false failed.
    /// </summary>
    private bool? _testOk;
    private string? _testMessage;
    private List<string> _databases = [];
    private string? _discoverMessage;

    /// <summary>
    /// String mode is chosen by whether the host bound ConnectionStringChanged, not by whether
    /// ConnectionString has a value.
    /// </summary>
    private bool StringMode => ConnectionStringChanged.HasDelegate;
    // Follow the host's AdvancedRaw only when it changes (don't fight the user's own toggle otherwise).
    protected override void OnParametersSet()
    {
        if (_advancedSeed != AdvancedRaw) { _advancedSeed = AdvancedRaw; _advanced = AdvancedRaw; }
        // Only a host that listens for RawValueChanged can push raw text in; the _rawSeed check
        // ignores the echo of text this component just emitted.
        if (RawValueChanged.HasDelegate && RawValue != _rawSeed) { _rawSeed = RawValue; _raw = RawValue; }

        if (StringMode)
        {
            // Comparing with _seededString skips reparsing the string Emit just composed;
            // reseeding from it would trim fields mid-typing, for example dropping the trailing
            // space of "my server " before the next word is entered.
            if (ConnectionString != _seededString)
            {
                // _raw is set as well, so the advanced textarea shows the host's string and not a
                // stale one.
                _seededString = ConnectionString; _raw = ConnectionString ?? ""; Seed(ConnectionStringBuilder.Parse(ConnectionString));
            }
        }
        else if (!ReferenceEquals(_seeded, Value)) { _seeded = Value; Seed(Value); }
    }

    /// <summary>
    /// Copies every part into the form fields; a null Username or Password becomes an empty string
    /// so the inputs never receive null.
    /// </summary>
    private void Seed(SqlConnectionParts v)
    {
        _server = v.Server; _port = v.Port; _database = v.Database; _auth = v.AuthMode;
        _username = v.Username ?? ""; _password = v.Password ?? "";
        _encrypt = v.Encrypt; _trust = v.TrustServerCertificate; _timeout = v.ConnectTimeout;
    }

    /// <summary>
    /// Trims server, database and username but passes the password untouched, since spaces can
    /// belong to it. Under Windows auth the credentials become null, yet _username and _password
    /// keep their text, so switching back to SQL auth restores them.
    /// </summary>
    private SqlConnectionParts Current() => new(_server.Trim(), _port,
        _database.Trim(), _auth,
        _auth == SqlAuthMode.Sql ? _username.Trim() : null, _auth == SqlAuthMode.Sql ? _password : null,
        _encrypt, _trust, _timeout);

    /// <summary>
    /// In advanced mode the textarea is the source, parsed afresh on every call, including during
    /// each render for the Test button's disabled check.
    /// </summary>
    private SqlConnectionParts CurrentForProbe() => _advanced ? ConnectionStringBuilder.Parse(_raw) : Current();

    /// <summary>
    /// Called without await from each field's input handler after that handler has updated one
    /// field.
    /// </summary>
    private async void Emit()
    {
        // Editing invalidates the previous test result and the discovered list.
        await ResetTestAsync();

        var parts = Current();
        // Stored before the callback, so when the host passes this same instance back in,
        // OnParametersSet's reference check sees it as already seeded.
        _seeded = parts;
        await ValueChanged.InvokeAsync(parts);
        // ValueChanged is always raised; string mode also sends the composed string.
        if (StringMode)
        {
            var s = ConnectionStringBuilder.Compose(parts);
            // Recorded before raising, so the host's echo of the same string does not reparse and
            // reseed the fields.
            _seededString = s;
            await ConnectionStringChanged.InvokeAsync(s);
        }
    }

    /// <summary>
    /// Always clears the discover message, but raises TestStateChanged(null) only when a test
    /// result or message was showing, so typing fires it at most once per result instead of on
    /// every keystroke.
    /// </summary>
    private async Task ResetTestAsync()
    {
        _discoverMessage = null;
        if (_testOk == null && _testMessage == null) return;
        _testOk = null; _testMessage = null;
        await TestStateChanged.InvokeAsync(null);
    }

    /// <summary>
    /// Raw edits bypass Emit: Value and the structured fields are left alone until advanced mode is
    /// switched off. In string mode the text goes to ConnectionStringChanged exactly as typed,
    /// without composing.
    /// </summary>
    private async Task OnRawInput(ChangeEventArgs e)
    {
        _raw = e.Value?.ToString() ?? "";
        await ResetTestAsync();
        // Updating the seed first means the host's echo through RawValue matches and is not
        // treated as new input.
        _rawSeed = _raw;
        await RawValueChanged.InvokeAsync(_raw);
        if (StringMode) { _seededString = _raw; await ConnectionStringChanged.InvokeAsync(_raw); }
    }

    private async Task OnAdvancedToggle(ChangeEventArgs e)
    {
        // A checkbox change carries a bool; a null value is treated as off.
        bool on = (bool)(e.Value ?? false);
        _advanced = on;
        if (on)
        {
            // Entering advanced mode starts the textarea from the current structured settings, so
            // nothing typed so far is lost.
            _raw = ConnectionStringBuilder.Compose(Current());
            _rawSeed = _raw;
            await RawValueChanged.InvokeAsync(_raw);
        }
        else
        {
            // Leaving advanced mode parses the raw text back into the fields, then Emit publishes
            // them so Value reflects the raw edits.
            Seed(ConnectionStringBuilder.Parse(_raw));
            Emit();
        }
        // The host learns of the mode change after the mode's own data has been pushed.
        await AdvancedRawChanged.InvokeAsync(on);
    }

    private async Task TestAsync()
    {
        // Rendering here, before the await, shows the hourglass and the reset badge while the
        // probe runs.
        _busy = true; _testOk = null; _testMessage = null; StateHasChanged();
        CalsalorConnectionTestResult result;
        try
        {
            var p = CurrentForProbe();
            // A host delegate replaces the built-in probe completely; it receives the same parts
            // the built-in probe would.
            result = TestFunc != null ? await TestFunc(p) : await SqlConnectionProbe.TestAsync(p);
        }
        catch (Exception ex) { result = new CalsalorConnectionTestResult(false, ex.Message); }
        _busy = false; _testOk = result.Ok; _testMessage = result.Message;
        // The host hears true or false here, and null from ResetTestAsync when later input
        // invalidates the result.
        await TestStateChanged.InvokeAsync(result.Ok);
    }

    /// <summary>
    /// On success the test badge is left as it was; a failure empties the suggestions and is
    /// reported through the test state (red badge, error line, TestStateChanged(false)).
    /// </summary>
    private async Task DiscoverAsync()
    {
        _busy = true; _discoverMessage = null; StateHasChanged();
        try
        {
            var p = CurrentForProbe();
            IReadOnlyList<string> list = DiscoverFunc != null ? await DiscoverFunc(p) : await SqlConnectionProbe.ListDatabasesAsync(p);
            // For example, three returned names give a three-item datalist and L_Found formatted
            // with 3.
            _databases = list.ToList();
            _discoverMessage = string.Format(L_Found, _databases.Count);
        }
        catch (Exception ex) { _databases = []; _testOk = false; _testMessage = ex.Message; await TestStateChanged.InvokeAsync(false); }
        _busy = false;
    }

    /// <summary>
    /// The three badge properties map the same tri-state; BadgeKind yields the CSS suffix matched
    /// by the --ok and --err rules in Styles, and "none" has no rule, so the base badge style
    /// applies.
    /// </summary>
    private string BadgeKind => _testOk == null ? "none" : _testOk == true ? "ok" : "err";
    private string BadgeIcon => _testOk == null ? "bi-dash-circle" : _testOk == true ? "bi-check-circle-fill" : "bi-x-circle-fill";
    private string BadgeText => _testOk == null ? L_Untested : _testOk == true ? L_TestOk : L_TestFail;
    /// <summary>
    /// Recomputed on every render from the structured fields, then passed through
    /// ConnectionStringBuilder.Mask before it is displayed.
    /// </summary>
    private string PreviewMasked() => ConnectionStringBuilder.Mask(ConnectionStringBuilder.Compose(Current()));

    /// <summary>
    /// Written as raw markup at the end of every render; the Bootstrap CSS variables make the
    /// preview and badge follow the active theme.
    /// </summary>
    private const string Styles = """
        <style>
            .calsalor-conn-preview {
                background: var(--bs-tertiary-bg);
                color: var(--bs-body-color);
                border: 1px solid var(--bs-border-color-translucent);
                word-break: break-all;
            }
            .calsalor-conn-badge {
                display: inline-flex; align-items: center; gap: .35rem;
                padding: .2rem .6rem; border-radius: 999px; font-size: .78rem; font-weight: 500;
                border: 1px solid var(--bs-border-color-translucent);
                background: var(--bs-tertiary-bg); color: var(--bs-secondary-color);
            }
            .calsalor-conn-badge--ok { background: var(--bs-success-bg-subtle); color: var(--bs-success-text-emphasis); border-color: var(--bs-success-border-subtle); }
            .calsalor-conn-badge--err { background: var(--bs-danger-bg-subtle); color: var(--bs-danger-text-emphasis); border-color: var(--bs-danger-border-subtle); }
        </style>
        """;

    /// <summary>
    /// Sequence values are fixed literals tied to each source position so the renderer can match
    /// elements across renders; loop items reuse the same values, and a new element needs values
    /// unused elsewhere in this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calsalor-conn-builder");
        // The structured form and the raw textarea are exclusive layouts; the toolbar below is
        // shared by both.
        if (!_advanced)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row g-3");

            // Server
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-md-8");
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "form-label fw-medium");
            builder.AddContent(8, L_Server);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "class", "form-control");
            builder.AddAttribute(12, "value", _server);
            // Each input handler follows the same pattern: store the text in its field, then Emit;
            // the value attribute reads the field back on the next render.
            builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _server = e.Value?.ToString() ?? ""; Emit(); }));
            builder.AddAttribute(14, "placeholder", ".");
            builder.AddAttribute(15, "autocomplete", "off");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");

            // Port
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-md-4");
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "class", "form-label fw-medium");
            builder.AddContent(21, L_Port);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "number");
            builder.AddAttribute(25, "min", "1");
            builder.AddAttribute(26, "max", "65535");
            builder.AddAttribute(27, "class", "form-control");
            builder.AddAttribute(28, "value", _port?.ToString() ?? "");
            builder.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // An empty or non-numeric entry clears the port to null. min and max only guide
                // the browser, so typing 70000 still parses and is emitted as 70000.
                _port = int.TryParse(e.Value?.ToString(), out var port) ? port : null;
                Emit();
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            // Auth
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-12");
            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "form-label fw-medium");
            builder.AddContent(35, L_Auth);
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "class", "form-select");
            // The selected option follows the enum name, so the option values "Windows" and "Sql"
            // have to match SqlAuthMode's member names.
            builder.AddAttribute(39, "value", _auth.ToString());
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Any value other than "Sql" falls back to Windows authentication.
                _auth = e.Value?.ToString() == "Sql" ? SqlAuthMode.Sql : SqlAuthMode.Windows;
                Emit();
            }));
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", "Windows");
            builder.AddContent(43, L_AuthWindows);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "Sql");
            builder.AddContent(47, L_AuthSql);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Credential inputs exist only under SQL auth; their fields keep their values while
            // hidden.
            if (_auth == SqlAuthMode.Sql)
            {
                // Username
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "col-md-6");
                builder.OpenElement(50, "label");
                builder.AddAttribute(51, "class", "form-label fw-medium");
                builder.AddContent(52, L_Username);
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n");
                builder.OpenElement(54, "input");
                builder.AddAttribute(55, "class", "form-control");
                builder.AddAttribute(56, "value", _username);
                builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _username = e.Value?.ToString() ?? ""; Emit(); }));
                builder.AddAttribute(58, "autocomplete", "off");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n");

                // Password
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "col-md-6");
                builder.OpenElement(62, "label");
                builder.AddAttribute(63, "class", "form-label fw-medium");
                builder.AddContent(64, L_Password);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n");
                builder.OpenElement(66, "input");
                builder.AddAttribute(67, "type", "password");
                builder.AddAttribute(68, "class", "form-control");
                builder.AddAttribute(69, "value", _password);
                // With PasswordMasked the empty box shows the keep-current hint as a placeholder,
                // and again as help text below it.
                builder.AddAttribute(70, "placeholder", PasswordMasked ? L_PasswordKeep : "");
                builder.AddAttribute(71, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _password = e.Value?.ToString() ?? ""; Emit(); }));
                builder.AddAttribute(72, "autocomplete", "new-password");
                builder.CloseElement();
                if (PasswordMasked)
                {
                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "form-text");
                    builder.AddContent(75, L_PasswordKeep);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Database + discover
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "col-12");
            builder.OpenElement(78, "label");
            builder.AddAttribute(79, "class", "form-label fw-medium");
            builder.AddContent(80, L_Database);
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "input-group");
            builder.OpenElement(84, "input");
            builder.AddAttribute(85, "class", "form-control");
            // Links the input to the datalist rendered below through the shared per-instance id,
            // so discovered names appear as suggestions while free typing still works.
            builder.AddAttribute(86, "list", _id + "-dbs");
            builder.AddAttribute(87, "value", _database);
            builder.AddAttribute(88, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _database = e.Value?.ToString() ?? ""; Emit(); }));
            builder.AddAttribute(89, "autocomplete", "off");
            builder.CloseElement();
            if (ShowTools)
            {
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "type", "button");
                builder.AddAttribute(92, "class", "btn btn-outline-secondary");
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscoverAsync));
                // Discover needs a non-blank server; this is checked on the structured field,
                // which is the only source while this layout is shown.
                builder.AddAttribute(94, "disabled", _busy || string.IsNullOrWhiteSpace(_server));
                builder.AddAttribute(95, "title", L_Discover);
                builder.OpenElement(96, "i");
                builder.AddAttribute(97, "class", "bi " + (_busy ? "bi-hourglass-split" : "bi-search") + " me-1");
                builder.CloseElement();
                builder.AddContent(98, L_Discover);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n");
            builder.OpenElement(100, "datalist");
            builder.AddAttribute(101, "id", _id + "-dbs");
            // One option per discovered name; the list stays until another discovery replaces it
            // or a failure empties it.
            foreach (var db in _databases)
            {
                builder.OpenElement(102, "option");
                builder.AddAttribute(103, "value", db);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_discoverMessage != null)
            {
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "form-text");
                builder.AddContent(106, _discoverMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n");

            // Encrypt
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "col-md-4 d-flex align-items-end");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "form-check form-switch");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "class", "form-check-input");
            builder.AddAttribute(114, "type", "checkbox");
            builder.AddAttribute(115, "id", _id + "-enc");
            builder.AddAttribute(116, "checked", _encrypt);
            // A checkbox onchange carries a bool, cast directly; null is treated as unchecked.
            builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _encrypt = (bool)(e.Value ?? false); Emit(); }));
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n");
            builder.OpenElement(119, "label");
            builder.AddAttribute(120, "class", "form-check-label");
            builder.AddAttribute(121, "for", _id + "-enc");
            builder.AddContent(122, L_Encrypt);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n");

            // Trust server certificate
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "col-md-4 d-flex align-items-end");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "form-check form-switch");
            builder.OpenElement(128, "input");
            builder.AddAttribute(129, "class", "form-check-input");
            builder.AddAttribute(130, "type", "checkbox");
            builder.AddAttribute(131, "id", _id + "-trust");
            builder.AddAttribute(132, "checked", _trust);
            builder.AddAttribute(133, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _trust = (bool)(e.Value ?? false); Emit(); }));
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n");
            builder.OpenElement(135, "label");
            builder.AddAttribute(136, "class", "form-check-label");
            builder.AddAttribute(137, "for", _id + "-trust");
            builder.AddContent(138, L_TrustCert);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(139, "\n");

            // Timeout
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "col-md-4");
            builder.OpenElement(142, "label");
            builder.AddAttribute(143, "class", "form-label fw-medium");
            builder.AddContent(144, L_Timeout);
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n");
            builder.OpenElement(146, "input");
            builder.AddAttribute(147, "type", "number");
            builder.AddAttribute(148, "min", "1");
            builder.AddAttribute(149, "class", "form-control");
            builder.AddAttribute(150, "value", _timeout?.ToString() ?? "");
            builder.AddAttribute(151, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Parsed like the port: a blank or invalid entry becomes null, and min only guides
                // the browser.
                _timeout = int.TryParse(e.Value?.ToString(), out var timeout) ? timeout : null;
                Emit();
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Preview
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "mt-3");
            builder.OpenElement(154, "label");
            builder.AddAttribute(155, "class", "form-label small text-muted mb-1");
            builder.AddContent(156, L_Preview);
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n");
            builder.OpenElement(158, "code");
            builder.AddAttribute(159, "class", "d-block calsalor-conn-preview p-2 rounded small text-break");
            // Shows the masked composition of the structured fields, not the raw text.
            builder.AddContent(160, PreviewMasked());
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(161, "label");
            builder.AddAttribute(162, "class", "form-label fw-medium");
            builder.AddContent(163, L_Preview);
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n");
            builder.OpenElement(165, "textarea");
            builder.AddAttribute(166, "class", "form-control font-monospace");
            builder.AddAttribute(167, "rows", "3");
            builder.AddAttribute(168, "spellcheck", "false");
            // Bound to _raw, which OnParametersSet, OnRawInput and OnAdvancedToggle all keep
            // current.
            builder.AddAttribute(169, "value", _raw);
            builder.AddAttribute(170, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRawInput));
            builder.AddAttribute(171, "placeholder", "Server=.;Database=MyDb;Trusted_Connection=True;TrustServerCertificate=True");
            builder.CloseElement();
            // This note is shown only with PasswordMasked, since the raw text composed from the
            // fields then carries no password unless one was typed.
            if (PasswordMasked)
            {
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "form-text");
                builder.AddContent(174, L_AdvancedEditNote);
                builder.CloseElement();
            }
        }

        // Toolbar: advanced toggle, status badge, test button
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "d-flex flex-wrap align-items-center gap-3 mt-3");
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "form-check mb-0");
        builder.OpenElement(179, "input");
        builder.AddAttribute(180, "class", "form-check-input");
        builder.AddAttribute(181, "type", "checkbox");
        builder.AddAttribute(182, "id", _id + "-adv");
        builder.AddAttribute(183, "checked", _advanced);
        // The toggle renders in both layouts so the user can always switch modes.
        builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAdvancedToggle));
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n");
        builder.OpenElement(186, "label");
        builder.AddAttribute(187, "class", "form-check-label small");
        builder.AddAttribute(188, "for", _id + "-adv");
        builder.AddContent(189, L_Advanced);
        builder.CloseElement();
        builder.CloseElement();
        if (ShowTools)
        {
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "ms-auto d-flex align-items-center gap-2");
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "calsalor-conn-badge calsalor-conn-badge--" + BadgeKind);
            builder.AddAttribute(194, "role", "status");
            // The tooltip carries the last message for a passed test as well as a failed one.
            builder.AddAttribute(195, "title", _testMessage);
            builder.OpenElement(196, "i");
            builder.AddAttribute(197, "class", "bi " + BadgeIcon);
            builder.CloseElement();
            builder.AddContent(198, BadgeText);
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n");
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "type", "button");
            builder.AddAttribute(202, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
            // Test is enabled from the probe's own server, so in advanced mode the raw string is
            // parsed on each render to check that it names a server.
            builder.AddAttribute(204, "disabled", _busy || string.IsNullOrWhiteSpace(CurrentForProbe().Server));
            builder.OpenElement(205, "i");
            builder.AddAttribute(206, "class", "bi " + (_busy ? "bi-hourglass-split" : "bi-plug") + " me-1");
            builder.CloseElement();
            builder.AddContent(207, L_Test);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The inline error appears only for a failed outcome that has a non-empty message.
        if (_testOk == false && !string.IsNullOrEmpty(_testMessage))
        {
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "small text-danger mt-2 text-break");
            builder.AddMarkupContent(210, "<i class=\"bi bi-x-circle-fill me-1\"></i>");
            builder.AddContent(211, _testMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(212, "\n\n");
        // The stylesheet follows the component's root element, so it is part of every render of
        // this component.
        builder.AddMarkupContent(213, Styles);
    }
}
