/*
 * Renders the change-password page by hand-building a render tree: a localized page title, then a
 * card with a heading, optional alerts chosen from query-string values, and a plain HTML form that
 * posts to /auth/change-password with an antiforgery token. The browser submits the form; the
 * component never handles it. Two static helpers emit an alert and a labelled password field, each
 * starting at a sequence number the caller passes and using a fixed block of numbers after it. The
 * caller keeps these blocks from overlapping: alerts start at 17, 23 and 29, fields at 40, 49 and
 * 58.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using calsalor = global::Calsalor.Blazor;
using TcmbKur.App.Resources;

namespace TcmbKur.App.Components.Pages
{
    [Authorize]
    [Layout(typeof(Layout.EmptyLayout))]
    [Route("/change-password")]
    public class ChangePassword : ComponentBase
    {
        /// <summary>
        /// Only the value "1" shows the must-change notice; a missing or other value shows nothing.
        /// </summary>
        [SupplyParameterFromQuery] public string? Required { get; set; }
        /// <summary>
        /// "1" selects the bad-credentials alert and "policy" the password-policy alert; any other
        /// value shows no error alert.
        /// </summary>
        [SupplyParameterFromQuery] public string? Error { get; set; }
        [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
        [Inject] private calsalor.ICalsalorMarkaBaglami Marka { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title reads as the localized change-password text, a dash, then the localized
            // application title.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, L["Auth.ChangePassword"]);
                title.AddMarkupContent(3, " — ");
                title.AddContent(4, L["App.Title"]);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "calsalor-login-card card shadow-lg border-0 rounded-4");
            builder.AddAttribute(8, "style", "width:100%;max-width:420px;");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "card-body p-4 p-sm-5");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-center mb-4");
            builder.AddMarkupContent(13, "<div class=\"calsalor-login-brand mb-2\"><i class=\"bi bi-shield-lock fs-1 text-primary\"></i></div>\r\n            ");
            builder.OpenElement(14, "h1");
            builder.AddAttribute(15, "class", "h4 fw-bold mb-0");
            builder.AddContent(16, L["Auth.ChangePassword"]);
            builder.CloseElement();
            builder.CloseElement();

            // This notice is independent of the error check below, so a notice and an error alert
            // can appear together.
            if (Required == "1")
                RenderAlert(builder, 17, "alert-info", "bi-info-circle-fill", L["Auth.MustChange"]);

            // The two error branches exclude each other, so at most one error alert renders.
            if (Error == "1")
                RenderAlert(builder, 23, "alert-danger", "bi-exclamation-triangle-fill", L["Auth.BadCredentials"]);
            else if (Error == "policy")
                RenderAlert(builder, 29, "alert-danger", "bi-exclamation-triangle-fill", L["Auth.PasswordPolicy"]);

            builder.OpenElement(35, "form");
            builder.AddAttribute(36, "method", "post");
            builder.AddAttribute(37, "action", "/auth/change-password");
            // Emits the antiforgery token inside the form so the posted request carries it.
            builder.OpenComponent<AntiforgeryToken>(38);
            builder.CloseComponent();
            builder.AddMarkupContent(39, "\r\n\r\n            ");

            // The current password gets no minlength because it is an existing password, not a new
            // one.
            RenderPasswordField(builder, 40, "mb-3", "currentPassword", L["Auth.CurrentPassword"], "bi-lock", "current-password", false);
            builder.AddMarkupContent(48, "\r\n\r\n            ");
            RenderPasswordField(builder, 49, "mb-3", "newPassword", L["Auth.NewPassword"], "bi-lock-fill", "new-password", true);
            builder.AddMarkupContent(57, "\r\n\r\n            ");
            RenderPasswordField(builder, 58, "mb-4", "confirmPassword", L["Auth.ConfirmPassword"], "bi-lock-fill", "new-password", true);
            builder.AddMarkupContent(66, "\r\n\r\n            ");

            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "submit");
            builder.AddAttribute(69, "class", "btn btn-primary w-100 fw-semibold");
            builder.AddMarkupContent(70, "<i class=\"bi bi-check-circle me-1\"></i>");
            builder.AddContent(71, L["Auth.ChangePassword"]);
            builder.CloseElement();

            // Closes the form, the card body and the card, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence+5; starting at 17 it takes 17–22, which is why the next
        /// alert starts at 23.
        /// </summary>
        private static void RenderAlert(RenderTreeBuilder builder, int sequence, string kind, string icon, string text)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", $"alert {kind} d-flex align-items-center gap-2 py-2 mb-3");
            builder.AddAttribute(sequence + 2, "role", "alert");
            // The icon class goes into raw markup without encoding, so only fixed icon names
            // should be passed.
            builder.AddMarkupContent(sequence + 3, $"<i class=\"bi {icon} flex-shrink-0\"></i>\r\n                ");
            builder.OpenElement(sequence + 4, "span");
            builder.AddContent(sequence + 5, text);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence through sequence+7; starting at 40 it takes 40–47, leaving 48 for the
        /// caller's whitespace markup.
        /// </summary>
        private static void RenderPasswordField(RenderTreeBuilder builder, int sequence, string margin, string id,
            string label, string icon, string autocomplete, bool withMinLength)
        {
            // Adds a browser-side minimum of 8 characters only to fields that take a new password.
            var minLength = withMinLength ? " minlength=\"8\"" : string.Empty;

            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", margin);
            builder.OpenElement(sequence + 2, "label");
            builder.AddAttribute(sequence + 3, "for", id);
            builder.AddAttribute(sequence + 4, "class", "form-label fw-semibold");
            builder.AddContent(sequence + 5, label);
            builder.CloseElement();
            builder.AddMarkupContent(sequence + 6, "\r\n                ");
            // The id is written unencoded as the input id, which the label's for attribute points
            // to, and as the field name posted to the server.
            builder.AddMarkupContent(sequence + 7,
                $"<div class=\"input-group\"><span class=\"input-group-text\"><i class=\"bi {icon}\"></i></span>\r\n                    " +
                $"<input id=\"{id}\" type=\"password\" name=\"{id}\" class=\"form-control\" autocomplete=\"{autocomplete}\" required{minLength} placeholder=\"••••••••\"></div>");
            builder.CloseElement();
        }
    }
}
