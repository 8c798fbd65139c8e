/*
 * Renders an admin-only page that lists application users in a grid and lets an administrator add,
 * edit and delete them through a modal form. The component reads the signed-in user name once at
 * initialization, builds the grid columns, then loads a user snapshot from the repository. The
 * modal's add/edit mode is carried in the `_edit*` fields: the open methods fill them, the inputs
 * bind back into them, and the save methods read them. After each successful write the snapshot is
 * reloaded, and a status message or a one-time temporary password banner is shown. Admin
 * protection rules are checked against that snapshot.
 */
namespace TcmbKur.App.Components.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Calsalor.Blazor;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Auth;
using TcmbKur.App.Resources;
using TcmbKur.Core.Domain;
using TcmbKur.Core.Security;

/// <summary>
/// Requests to the page are authorized against the "AdminOnly" policy before the component renders.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/users")]
public class Users : ComponentBase {
  /// <summary>
  /// Snapshot of all users from the repository, replaced by each call to `Reload`. It feeds the
  /// grid, and it is also the source of the active-admin counts in `UpdateUserAsync` and
  /// `DeleteUserAsync`, so those counts reflect the state as of the last reload.
  /// </summary>
  private IReadOnlyList<AppUser> _users = [];
  /// <summary>
  /// Filled once by `BuildColumns` during initialization, so localized column titles are fixed for
  /// the lifetime of the component.
  /// </summary>
  private List<CalsalorColumn<AppUser>> _columns = [];
  /// <summary>
  /// Status text shown in the alert banner; null hides the banner. `_isError` picks red or green
  /// styling for it.
  /// </summary>
  private string? _message;
  private bool _isError;
  private string _modalTitle = "";
  /// <summary>
  /// Null means the modal is adding a new user; a value means it is editing that user. This drives
  /// the disabled username box, the password placeholder and hints, and which branch
  /// `SaveUserAsync` takes.
  /// </summary>
  private Guid? _editUserId;
  private string _editUsername = "";
  private string _editRole = "Operator";
  private bool _editIsActive = true;
  /// <summary>
  /// In edit mode a blank value keeps the existing password; in add mode it is required.
  /// </summary>
  private string _editPassword = "";
  /// <summary>
  /// Plain-text password entered in the form, shown in a warning banner after a successful add or
  /// password change. It is cleared when the form opens, on save, on delete, or when the banner's
  /// close button is pressed.
  /// </summary>
  private string? _shownTempPassword;
  private bool _modalOpen;

  /// <summary>
  /// Awaited once in `OnInitializedAsync` to obtain the current user's name.
  /// </summary>
  [CascadingParameter] private Task<AuthenticationState> AuthStateTask { get; set; } = null!;
  /// <summary>
  /// Optional confirmation dialog supplied by an ancestor component; only `DeleteUserAsync` uses
  /// it.
  /// </summary>
  [CascadingParameter] private CalsalorConfirm? Confirm { get; set; }

  /// <summary>
  /// Name of the signed-in user, compared by `IsSelf`. It stays null if the identity has no name,
  /// in which case `IsSelf` never matches a user with a non-null name.
  /// </summary>
  private string? _currentUsername;

  /// <summary>
  /// Builds the page by hand in this order: page title, header with the add button, status alert,
  /// temporary password alert, modal, grid. Sequence numbers are literal constants so the renderer
  /// can diff frames between renders. The two alerts appear only when their fields are non-null.
  /// The modal is always in the tree, and its visibility is controlled by the `Open` parameter.
  /// </summary>
  protected override void BuildRenderTree (RenderTreeBuilder b) {
    b.OpenComponent<PageTitle>(0);
    b.AddAttribute(1, "ChildContent", (RenderFragment)(t => {
      t.AddContent(2, L["Users.Title"].Value);
      t.AddMarkupContent(3, " — ");
      t.AddContent(4, L["App.Title"].Value);
    }));
    b.CloseComponent();

    // Page header
    b.OpenElement(6, "div");
    b.AddAttribute(7, "class", "calsalor-page-head mb-3");
    b.OpenElement(8, "div");
    b.AddAttribute(9, "class", "d-flex align-items-center justify-content-between w-100");
    b.OpenElement(10, "h1");
    b.AddAttribute(11, "class", "calsalor-page-title");
    b.AddMarkupContent(12, "<i class=\"ti ti-users me-2 text-secondary\"></i>");
    b.AddContent(13, L["Users.Title"].Value);
    b.CloseElement();
    b.OpenElement(15, "button");
    b.AddAttribute(16, "class", "btn btn-sm btn-primary");
    b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddForm));
    b.AddMarkupContent(18, "<i class=\"bi bi-plus-lg me-1\"></i>");
    b.AddContent(19, L["Users.Add"].Value);
    b.CloseElement();
    b.CloseElement();
    b.CloseElement();

    // Result message
    if (_message != null) {
      b.OpenElement(20, "div");
      // One flag switches both the alert colour and, below, the icon, so success and error banners
      // stay consistent.
      b.AddAttribute(21, "class", $"alert {(_isError ? "alert-danger" : "alert-success")} alert-dismissible py-2 px-3 mb-3 d-flex align-items-center gap-2");
      b.AddAttribute(22, "role", "alert");
      b.OpenElement(23, "i");
      b.AddAttribute(24, "class", $"bi {(_isError ? "bi-exclamation-triangle-fill" : "bi-check-circle-fill")}");
      b.CloseElement();
      b.OpenElement(26, "span");
      b.AddContent(27, _message);
      b.CloseElement();
      b.OpenElement(29, "button");
      b.AddAttribute(30, "type", "button");
      b.AddAttribute(31, "class", "btn-close btn-sm ms-auto");
      // Dismissing only clears the field; the event callback triggers a re-render that drops the
      // banner.
      b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _message = null; }));
      b.CloseElement();
      b.CloseElement();
    }

    // Temporary password
    if (_shownTempPassword != null) {
      b.OpenElement(33, "div");
      b.AddAttribute(34, "class", "alert alert-warning d-flex align-items-center gap-2 mb-3");
      b.AddAttribute(35, "role", "alert");
      b.AddMarkupContent(36, "<i class=\"bi bi-key-fill\"></i>");
      b.OpenElement(37, "span");
      b.AddContent(38, L["Users.TempPassword"].Value);
      b.AddContent(39, ": ");
      b.OpenElement(40, "strong");
      b.AddAttribute(41, "class", "font-monospace");
      b.AddContent(42, _shownTempPassword);
      b.CloseElement();
      b.CloseElement();
      b.OpenElement(44, "button");
      b.AddAttribute(45, "type", "button");
      b.AddAttribute(46, "class", "btn-close btn-sm ms-auto");
      b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _shownTempPassword = null; }));
      b.CloseElement();
      b.CloseElement();
    }

    // Add / edit modal
    b.OpenComponent<CalsalorModal>(48);
    // The modal stays mounted while closed, which is why the open methods must reset every edit
    // field each time.
    b.AddComponentParameter(49, "Open", _modalOpen);
    b.AddComponentParameter(50, "Title", _modalTitle);
    b.AddComponentParameter(51, "Width", "520px");
    // Closing via the modal's own close control only hides it; field values stay until the next
    // open method overwrites them.
    b.AddComponentParameter(52, "OnClose", EventCallback.Factory.Create(this, CloseModal));
    b.AddComponentParameter(53, "L_Close", L["Common.Close"].Value);
    b.AddAttribute(54, "Body", (RenderFragment)(m => {
      m.OpenElement(55, "div");
      m.AddAttribute(56, "class", "row g-3");

      m.OpenElement(57, "div");
      m.AddAttribute(58, "class", "col-12");
      m.OpenElement(59, "label");
      m.AddAttribute(60, "class", "form-label fw-medium");
      m.AddContent(61, L["Users.Username"].Value);
      m.CloseElement();
      m.OpenElement(63, "input");
      m.AddAttribute(64, "type", "text");
      m.AddAttribute(65, "class", "form-control");
      m.AddAttribute(66, "autocomplete", "off");
      // The username is locked in edit mode because `UpdateUserAsync` writes only role, active
      // flag and password, never the name.
      m.AddAttribute(67, "disabled", _editUserId.HasValue);
      m.AddAttribute(68, "value", BindConverter.FormatValue(_editUsername));
      // The binder updates the field on the change event rather than on each keystroke.
      // `SetUpdatesAttributeName` tells the renderer that this event changes the `value`
      // attribute.
      m.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _editUsername = v, _editUsername));
      m.SetUpdatesAttributeName("value");
      m.CloseElement();
      if (_editUserId.HasValue) {
        m.OpenElement(70, "div");
        m.AddAttribute(71, "class", "form-text text-muted");
        m.AddContent(72, L["Users.UsernameReadOnly"].Value);
        m.CloseElement();
      }
      m.CloseElement();

      m.OpenElement(74, "div");
      m.AddAttribute(75, "class", "col-md-6");
      m.OpenElement(76, "label");
      m.AddAttribute(77, "class", "form-label fw-medium");
      m.AddContent(78, L["Users.Role"].Value);
      m.CloseElement();
      m.OpenElement(80, "select");
      m.AddAttribute(81, "class", "form-select");
      // The option values "Admin" and "Operator" are the exact strings compared in
      // `UpdateUserAsync`, `DeleteUserAsync` and `RoleBadgeClass`.
      m.AddAttribute(82, "value", BindConverter.FormatValue(_editRole));
      m.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _editRole = v, _editRole));
      m.SetUpdatesAttributeName("value");
      m.OpenElement(84, "option");
      m.AddAttribute(85, "value", "Admin");
      m.AddContent(86, L["Users.RoleAdmin"].Value);
      m.CloseElement();
      m.OpenElement(88, "option");
      m.AddAttribute(89, "value", "Operator");
      m.AddContent(90, L["Users.RoleOperator"].Value);
      m.CloseElement();
      m.CloseElement();
      m.CloseElement();

      m.OpenElement(92, "div");
      m.AddAttribute(93, "class", "col-md-6");
      m.OpenElement(94, "label");
      m.AddAttribute(95, "class", "form-label fw-medium");
      m.AddContent(96, L["Users.Active"].Value);
      m.CloseElement();
      m.OpenElement(98, "div");
      m.AddAttribute(99, "class", "form-check mt-2");
      m.OpenElement(100, "input");
      m.AddAttribute(101, "class", "form-check-input");
      m.AddAttribute(102, "type", "checkbox");
      m.AddAttribute(103, "id", "chkActive");
      // The checkbox binds through its `checked` attribute with a bool binder, unlike the text
      // inputs.
      m.AddAttribute(104, "checked", BindConverter.FormatValue(_editIsActive));
      m.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _editIsActive = v, _editIsActive));
      m.SetUpdatesAttributeName("checked");
      m.CloseElement();
      m.OpenElement(107, "label");
      m.AddAttribute(108, "class", "form-check-label");
      m.AddAttribute(109, "for", "chkActive");
      m.AddContent(110, L["Users.IsActive"].Value);
      m.CloseElement();
      m.CloseElement();
      m.CloseElement();

      m.OpenElement(112, "div");
      m.AddAttribute(113, "class", "col-12");
      m.OpenElement(114, "label");
      m.AddAttribute(115, "class", "form-label fw-medium");
      m.AddContent(116, L["Users.TempPassword"].Value);
      m.CloseElement();
      m.OpenElement(118, "input");
      m.AddAttribute(119, "type", "text");
      m.AddAttribute(120, "class", "form-control font-monospace");
      m.AddAttribute(121, "autocomplete", "off");
      // The hint text appears only when editing, since a blank password is rejected when adding.
      m.AddAttribute(122, "placeholder", _editUserId.HasValue ? L["Users.LeaveBlankKeepPassword"].Value : "");
      m.AddAttribute(123, "value", BindConverter.FormatValue(_editPassword));
      m.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _editPassword = v, _editPassword));
      m.SetUpdatesAttributeName("value");
      m.CloseElement();
      if (_editUserId.HasValue) {
        m.OpenElement(125, "div");
        m.AddAttribute(126, "class", "form-text");
        m.AddContent(127, L["Users.LeaveBlankHint"].Value);
        m.CloseElement();
      }
      m.CloseElement();

      m.CloseElement();
    }));
    b.AddAttribute(128, "Footer", (RenderFragment)(f => {
      f.OpenElement(129, "button");
      f.AddAttribute(130, "class", "btn btn-primary");
      // Save does not close the modal by itself. Only the success paths in the add and update
      // methods set `_modalOpen` to false, so after a validation failure the form stays open with
      // its values.
      f.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUserAsync));
      f.AddMarkupContent(132, "<i class=\"bi bi-floppy me-1\"></i>");
      f.AddContent(133, L["Common.Save"].Value);
      f.CloseElement();
      f.OpenElement(135, "button");
      f.AddAttribute(136, "class", "btn btn-outline-secondary");
      f.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
      f.AddContent(138, L["Common.Cancel"].Value);
      f.CloseElement();
    }));
    b.CloseComponent();

    // Users grid
    b.OpenComponent<CalsalorGrid<AppUser>>(140);
    // Passes the current snapshot reference; `Reload` assigns a new list, so the next render hands
    // the grid fresh data.
    b.AddComponentParameter(141, "Items", _users);
    b.AddComponentParameter(142, "Columns", _columns);
    b.AddComponentParameter(143, "GridKey", "users");
    b.AddComponentParameter(144, "EnableGrouping", true);
    b.AddComponentParameter(145, "EnableExport", true);
    b.AddComponentParameter(146, "ExportTitle", L["Users.Title"].Value);
    b.AddComponentParameter(147, "SearchPlaceholder", L["Users.Search"].Value);
    b.AddComponentParameter(148, "L_Group", L["Grid.Group"].Value);
    b.AddComponentParameter(149, "L_Columns", L["Grid.Columns"].Value);
    b.AddComponentParameter(150, "L_Grouping", L["Grid.Grouping"].Value);
    b.AddComponentParameter(151, "L_GroupHint", L["Grid.GroupHint"].Value);
    b.AddComponentParameter(152, "L_GroupChipTitle", L["Grid.GroupChipTitle"].Value);
    b.AddComponentParameter(153, "L_ExpandAll", L["Grid.ExpandAll"].Value);
    b.AddComponentParameter(154, "L_CollapseAll", L["Grid.CollapseAll"].Value);
    b.AddComponentParameter(155, "L_ExcelFlat", L["Grid.ExcelFlat"].Value);
    b.AddComponentParameter(156, "L_ExcelGrouped", L["Grid.ExcelGrouped"].Value);
    b.AddComponentParameter(157, "L_Print", L["Grid.Print"].Value);
    b.AddComponentParameter(158, "L_Records", L["Grid.Records"].Value);
    b.AddComponentParameter(159, "L_Filter", L["Grid.Filter"].Value);
    b.AddComponentParameter(160, "L_GrandTotal", L["Grid.GrandTotal"].Value);
    b.AddComponentParameter(161, "L_All", L["Grid.All"].Value);
    b.AddComponentParameter(162, "L_Empty", L["Grid.Empty"].Value);
    b.AddComponentParameter(163, "L_SetFilter", L["Grid.SetFilter"].Value);
    b.AddComponentParameter(164, "L_DateFrom", L["Grid.DateFrom"].Value);
    b.AddComponentParameter(165, "L_DateTo", L["Grid.DateTo"].Value);
    b.AddAttribute(166, "ToolbarExtra", (RenderFragment)(t => {
      t.OpenElement(167, "button");
      t.AddAttribute(168, "class", "btn btn-sm btn-outline-secondary");
      // Re-reads the repository without touching the modal or messages.
      t.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
      t.AddAttribute(170, "title", L["Common.Refresh"].Value);
      t.AddMarkupContent(171, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
      t.AddContent(172, L["Common.Refresh"].Value);
      t.CloseElement();
    }));
    b.CloseComponent();
  }

  /// <summary>
  /// The user name is read before the columns and data are loaded, so `IsSelf` has its value before
  /// any row action can run. `Reload` is synchronous, so the first render after initialization
  /// already has data.
  /// </summary>
  protected override async Task OnInitializedAsync () {
    _currentUsername = (await AuthStateTask!).User.Identity?.Name;
    BuildColumns();
    Reload();
  }

  /// <summary>
  /// Defines the grid columns. `Text` supplies the displayed string and `Value` the typed value.
  /// The Active column filters on the localized yes/no text while its `Value` is the bool.
  /// Timestamps are converted with `ToLocalTime`, using the time zone of the running process, and a
  /// missing last login shows a dash with a null value. The Actions column renders the per-row edit
  /// and delete buttons.
  /// </summary>
  private void BuildColumns () {
    _columns =
    [
      new CalsalorColumn<AppUser> {
        Key = "Username",
        Title = L["Users.Username"].Value,
        CssClass = "fw-semibold",
        Text = u => u.Username,
        Value = u => u.Username
      },
      new CalsalorColumn<AppUser> {
        Key = "Role",
        Title = L["Users.Role"].Value,
        Width = "130px",
        Filter = CalsalorColFilterKind.Set,
        FilterValue = u => u.Role,
        Text = u => u.Role,
        Value = u => u.Role,
        Template = u => __b => {
          __b.OpenElement(173, "span");
          // Badge colour comes from `RoleBadgeClass`, so any role other than the two known ones
          // gets the neutral style.
          __b.AddAttribute(174, "class", $"badge bg-{RoleBadgeClass(u.Role)}");
          __b.AddContent(175, u.Role);
          __b.CloseElement();
        }
      },
      new CalsalorColumn<AppUser> {
        Key = "Active",
        Title = L["Users.Active"].Value,
        Width = "100px",
        Filter = CalsalorColFilterKind.Set,
        FilterValue = u => u.IsActive ? L["Users.Yes"].Value : L["Users.No"].Value,
        Text = u => u.IsActive ? L["Users.Yes"].Value : L["Users.No"].Value,
        Value = u => u.IsActive,
        Template = u => __b => {
          __b.OpenElement(176, "span");
          // Inactive users get a yellow badge with dark text for contrast.
          __b.AddAttribute(177, "class", $"badge bg-{(u.IsActive ? "success" : "warning text-dark")}");
          __b.AddContent(178, u.IsActive ? L["Users.Yes"].Value : L["Users.No"].Value);
          __b.CloseElement();
        }
      },
      new CalsalorColumn<AppUser> {
        Key = "LastLogin",
        Title = L["Users.LastLogin"].Value,
        Width = "160px",
        Type = GridColType.Date,
        Filter = CalsalorColFilterKind.Date,
        CssClass = "text-muted small",
        Text = u => u.LastLoginUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—",
        Value = u => u.LastLoginUtc?.ToLocalTime()
      },
      new CalsalorColumn<AppUser> {
        Key = "Created",
        Title = L["Users.Created"].Value,
        Width = "140px",
        DefaultHidden = true,
        Type = GridColType.Date,
        CssClass = "text-muted small",
        Text = u => u.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy"),
        Value = u => u.CreatedUtc.ToLocalTime()
      },
      new CalsalorColumn<AppUser> {
        Key = "Actions",
        Title = "",
        Width = "120px",
        Gruplanabilir = false,
        ActionOnly = true,
        Template = u => __b => {
          __b.OpenElement(179, "div");
          __b.AddAttribute(180, "class", "d-flex gap-1");

          __b.OpenElement(181, "button");
          __b.AddAttribute(182, "class", "btn btn-outline-secondary btn-sm py-0 px-2");
          __b.AddAttribute(183, "title", L["Users.Edit"].Value);
          // Stops the click from bubbling to enclosing grid row elements, so pressing edit does
          // only what the button handler does.
          __b.AddEventStopPropagationAttribute(184, "onclick", true);
          __b.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditForm(u)));
          __b.AddMarkupContent(186, "<i class=\"bi bi-pencil\"></i>");
          __b.CloseElement();

          // Whitespace between the two inline buttons.
          __b.AddMarkupContent(187, "\r\n");

          __b.OpenElement(188, "button");
          __b.AddAttribute(189, "class", "btn btn-outline-danger btn-sm py-0 px-2");
          __b.AddAttribute(190, "title", L["Users.Delete"].Value);
          __b.AddEventStopPropagationAttribute(191, "onclick", true);
          // The handler returns the delete task, so the event callback awaits the confirmation
          // dialog and the repository call before re-rendering.
          __b.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUserAsync(u)));
          __b.AddMarkupContent(193, "<i class=\"bi bi-trash\"></i>");
          __b.CloseElement();

          __b.CloseElement();
        }
      }
    ];
  }

  /// <summary>
  /// Synchronous full reload; it is called after every successful insert, update and delete, and
  /// from the refresh button.
  /// </summary>
  private void Reload () { _users = UserRepo.GetAll(); }

  // ─── Add / edit modal ─────────────────────────────────────────────────────

  private void OpenAddForm () {
    // Resets all form fields to the add defaults: Operator role, active, empty name and password.
    // It also clears any earlier message or password banner so old output does not show behind the
    // new form.
    _editUserId   = null;
    _editUsername = "";
    _editRole     = "Operator";
    _editIsActive = true;
    _editPassword = "";
    _modalTitle   = L["Users.Add"].Value;
    _message      = null;
    _shownTempPassword = null;
    _modalOpen    = true;
  }

  /// <summary>
  /// Copies the row's current values into the form. The password is left blank, so saving without
  /// typing one keeps the stored hash.
  /// </summary>
  private void OpenEditForm (AppUser user) {
    _editUserId   = user.Id;
    _editUsername = user.Username;
    _editRole     = user.Role;
    _editIsActive = user.IsActive;
    _editPassword = "";
    _modalTitle   = L["Users.Edit"].Value;
    _message      = null;
    _shownTempPassword = null;
    _modalOpen    = true;
  }

  private void CloseModal () { _modalOpen = false; }

  /// <summary>
  /// Clears old output first, so only the result of this save is displayed. The branch is chosen by
  /// whether an edit id is set.
  /// </summary>
  private async Task SaveUserAsync () {
    _message = null;
    _shownTempPassword = null;

    if (_editUserId.HasValue) {
      await UpdateUserAsync(_editUserId.Value);
    }
    else {
      await AddUserAsync();
    }

    await Task.CompletedTask;
  }

  private async Task AddUserAsync () {
    // Both name and password are required; whitespace-only input counts as empty.
    if (string.IsNullOrWhiteSpace(_editUsername) || string.IsNullOrWhiteSpace(_editPassword)) {
      _message = L["Users.ValidationFailed"].Value;
      _isError = true;
      return;
    }

    // Length is checked on the untrimmed password. For example, "abc" (3) is rejected and "abcd"
    // (4) passes. Spaces count toward the length but cannot make up the whole password, because of
    // the check above.
    if (_editPassword.Length < 4) {
      _message = L["Users.PasswordTooShort"].Value;
      _isError = true;
      return;
    }

    // The duplicate lookup uses the trimmed name, matching the name that is stored below.
    AppUser? existing = UserRepo.GetByUsername(_editUsername.Trim());
    if (existing != null) {
      _message = L["Users.UsernameExists"].Value;
      _isError = true;
      return;
    }

    try {
      // The new user is flagged `MustChangePassword`, so the password the admin typed acts as a
      // temporary one. Only its hash is stored.
      AppUser newUser = new() {
        Id = Guid.NewGuid(),
        Username = _editUsername.Trim(),
        PasswordHash = PasswordHasher.Hash(_editPassword),
        Role = _editRole,
        IsActive = _editIsActive,
        MustChangePassword = true,
        CreatedUtc = DateTime.UtcNow
      };
      UserRepo.Insert(newUser);
      // The plain password is kept only in this field, so it can be shown once in the warning
      // banner.
      _shownTempPassword = _editPassword;
      _message = L["Users.Created"].Value;
      _isError = false;
      _modalOpen = false;
      Reload();
    }
    catch (Exception ex) {
      // The error message combines the localized prefix with the exception text. The modal stays
      // open so the admin can retry.
      _message = $"{L["Common.Error"]}: {ex.Message}";
      _isError = true;
    }

    await Task.CompletedTask;
  }

  private async Task UpdateUserAsync (Guid id) {
    // Re-reads the user by id instead of trusting the grid row, so the admin checks below use the
    // stored role and active flag.
    AppUser? existing = UserRepo.GetById(id);
    if (existing == null) {
      _message = L["Common.Error"].Value;
      _isError = true;
      return;
    }

    // Protect: last admin cannot be demoted/deactivated; an inactive admin's edit takes none away
    if (existing.Role == "Admin" && existing.IsActive && (_editRole != "Admin" || !_editIsActive)) {
      int activeAdminCount = _users.Count(u => u.Role == "Admin" && u.IsActive);
      // The self check comes first, so an admin demoting themselves sees the self-action message
      // rather than the last-admin one.
      if (activeAdminCount <= 1 && IsSelf(existing)) {
        _message = L["Users.SelfActionBlocked"].Value;
        _isError = true;
        return;
      }

      if (activeAdminCount <= 1) {
        _message = L["Users.LastAdminBlocked"].Value;
        _isError = true;
        return;
      }
    }

    // When editing, a password is optional, but a non-blank one must meet the same 4-character
    // minimum as on add.
    if (!string.IsNullOrWhiteSpace(_editPassword) && _editPassword.Length < 4) {
      _message = L["Users.PasswordTooShort"].Value;
      _isError = true;
      return;
    }

    try {
      // Role and active flag are written on every save, even when unchanged. If any write throws,
      // the catch block shows the exception text and the modal stays open.
      UserRepo.SetRole(id, _editRole);
      UserRepo.SetActive(id, _editIsActive);

      if (!string.IsNullOrWhiteSpace(_editPassword)) {
        UserRepo.UpdatePassword(id, PasswordHasher.Hash(_editPassword), true);
        // The banner appears only when a new password was actually set.
        _shownTempPassword = _editPassword;
      }

      _message = L["Users.Updated"].Value;
      _isError = false;
      _modalOpen = false;
      Reload();
    }
    catch (Exception ex) {
      _message = $"{L["Common.Error"]}: {ex.Message}";
      _isError = true;
    }

    await Task.CompletedTask;
  }

  /// <summary>
  /// Clears earlier output, then applies the guards before asking for confirmation, so a blocked
  /// delete never shows the dialog.
  /// </summary>
  private async Task DeleteUserAsync (AppUser user) {
    _message = null;
    _shownTempPassword = null;

    // Users cannot delete their own account, whatever their role.
    if (IsSelf(user)) {
      _message = L["Users.SelfActionBlocked"].Value;
      _isError = true;
      return;
    }

    // Any admin row, active or not, is refused when the snapshot holds at most one active admin.
    // For example, with one active admin and one inactive admin, deleting the inactive one is also
    // blocked because the count is 1.
    if (user.Role == "Admin") {
      int activeAdminCount = _users.Count(u => u.Role == "Admin" && u.IsActive);
      if (activeAdminCount <= 1) {
        _message = L["Users.LastAdminBlocked"].Value;
        _isError = true;
        return;
      }
    }

    // If no CalsalorConfirm is cascaded, confirmed is false and the delete never runs.
    bool confirmed = Confirm is not null
                  && await Confirm.AskAsync($"{L["Users.DeleteConfirm"].Value} '{user.Username}'?",
                                             L["Users.Delete"].Value,
                                             L["Users.Delete"].Value,
                                             L["Common.Cancel"].Value,
                                             danger: true);
    // Cancelling returns silently with no message, since the message was cleared at the start.
    if (!confirmed) return;

    try {
      // The delete happens directly on the row, without the modal, so there is no modal state to
      // reset.
      UserRepo.Delete(user.Id);
      _message = L["Users.Deleted"].Value;
      _isError = false;
      Reload();
    }
    catch (Exception ex) {
      _message = $"{L["Common.Error"]}: {ex.Message}";
      _isError = true;
    }
  }

  /// <summary>
  /// Matches by user name, ignoring case with an ordinal comparison, not by id. Both the edit and
  /// delete guards depend on this.
  /// </summary>
  private bool IsSelf (AppUser user) => string.Equals(user.Username, _currentUsername, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Maps a role to a Bootstrap colour suffix that is appended to "bg-" in the role badge.
  /// </summary>
  private static string RoleBadgeClass (string role) => role switch {
    "Admin" => "danger",
    "Operator" => "primary",
    _ => "secondary"
  };

  /// <summary>
  /// Every read and write on this page goes through this repository with synchronous calls.
  /// </summary>
  [Inject] private AppUserRepository UserRepo { get; set; } = null!;
  /// <summary>
  /// Supplies every user-visible string on the page, including grid labels and validation messages.
  /// </summary>
  [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
  [Inject] private ICalsalorMarkaBaglami Marka { get; set; } = null!;
}
