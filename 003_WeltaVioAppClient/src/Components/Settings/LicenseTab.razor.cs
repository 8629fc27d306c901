/*
 * Shows the customer's current plan and lets them redeem an activation code. Each render reads the
 * tier, billing cadence and subscription link from the entitlement service. The text box writes
 * into _token on every keystroke, and that value decides whether Activate is enabled. RedeemAsync
 * sends the trimmed code through the settings client and records the outcome in _succeeded and
 * _message. On success it clears the code and refreshes the entitlement service, so the next
 * render shows the new tier.
 */
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Entitlements;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// The Settings → License page. States the customer's current tier and offers the two paths that can
/// change it: acquiring a subscription through the store link, and redeeming an activation code.
/// </summary>
public partial class LicenseTab : ComponentBase
{
    [Inject]
    private ISettingsClient Settings { get; set; } = default!;

    [Inject]
    private WeltaVio.App.Client.Services.Entitlement.IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Raw text of the activation-code input, trimmed only when it is sent. While it is empty or
    /// whitespace, the button stays disabled and RedeemAsync returns at once.
    /// </summary>
    private string _token = string.Empty;
    private bool _busy;
    /// <summary>
    /// Chooses the message's class and ARIA role: "status" when true, "alert" when false. It only
    /// matters while _message is non-null.
    /// </summary>
    private bool _succeeded;
    private string? _message;

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "settings-license");
        __builder.AddAttribute(2, "data-testid", "settings-license");
        __builder.AddAttribute(3, "data-zoom-target", "settings-license");
        __builder.AddMarkupContent(4, "<h3 class=\"settings-section-title\">License</h3>\r\n\r\n    ");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "settings-license-status");
        __builder.AddAttribute(7, "data-testid", "settings-license-status");
        // IsFree alone chooses between the upgrade link and the tier description.
        if (this.Entitlement.IsFree)
        {
            __builder.AddMarkupContent(8, "<p class=\"settings-license-tier settings-license-tier-free\" data-testid=\"settings-license-tier\">\r\n                You're on the Free plan.\r\n            </p>\r\n            ");
            __builder.OpenElement(9, "a");
            __builder.AddAttribute(10, "class", "settings-license-upgrade");
            __builder.AddAttribute(11, "data-testid", "settings-license-upgrade");
            __builder.AddAttribute(12, "href", this.Entitlement.SubscriptionUrl);
            __builder.AddAttribute(13, "target", "_blank");
            __builder.AddAttribute(14, "rel", "noopener noreferrer");
            __builder.AddMarkupContent(15, "\r\n                Get WeltaVio Complete\r\n            ");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(16, "p");
            __builder.AddAttribute(17, "class", "settings-license-tier settings-license-tier-complete");
            __builder.AddAttribute(18, "data-testid", "settings-license-tier");
            // Tier and cadence land in one paragraph. For example, Complete with Annual reads
            // "WeltaVio Complete — billed annually".
            __builder.AddContent(19, DescribeTier(this.Entitlement.Tier));
            __builder.AddContent(20, DescribeCadence(this.Entitlement.Cadence));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n\r\n    ");
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "settings-license-redeem");
        __builder.AddMarkupContent(24, "<label class=\"settings-license-redeem-label\" for=\"settings-license-token-input\">\r\n            Have an activation code?\r\n        </label>\r\n        ");
        __builder.OpenElement(25, "input");
        __builder.AddAttribute(26, "id", "settings-license-token-input");
        __builder.AddAttribute(27, "class", "settings-license-token");
        __builder.AddAttribute(28, "data-testid", "settings-license-token");
        __builder.AddAttribute(29, "type", "text");
        __builder.AddAttribute(30, "autocomplete", "off");
        __builder.AddAttribute(31, "placeholder", "Enter activation code");
        __builder.AddAttribute(32, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_token));
        // Binding on oninput updates _token on each keystroke rather than on blur, so the button's
        // disabled state follows typing immediately.
        __builder.AddAttribute(33, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _token = __value, _token));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\r\n        ");
        __builder.OpenElement(35, "button");
        __builder.AddAttribute(36, "type", "button");
        __builder.AddAttribute(37, "class", "btn btn-primary settings-license-activate");
        __builder.AddAttribute(38, "data-testid", "settings-license-activate");
        // Blocks a second redeem while one is in flight, and blocks sending a blank code.
        __builder.AddAttribute(39, "disabled", _busy || string.IsNullOrWhiteSpace(_token));
        __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RedeemAsync));
        __builder.AddMarkupContent(41, "\r\n            Activate\r\n        ");
        __builder.CloseElement();
        __builder.CloseElement();
        // A null message hides the paragraph. RedeemAsync nulls it before calling the service, so
        // an earlier result disappears while the new request runs.
        string? message = _message;
        if (message != null)
        {
            __builder.OpenElement(42, "p");
            __builder.AddAttribute(43, "class", "settings-license-message " + (_succeeded ? "settings-license-ok" : "settings-license-error"));
            __builder.AddAttribute(44, "data-testid", "settings-license-message");
            __builder.AddAttribute(45, "role", _succeeded ? "status" : "alert");
            __builder.AddContent(46, message);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    private async Task RedeemAsync()
    {
        // Repeats the button's disabled rule, so a blank code never reaches the settings client.
        if (string.IsNullOrWhiteSpace(_token))
        {
            return;
        }

        _busy = true;
        _message = null;

        // There is no catch here. An exception from RedeemLicenseAsync or RefreshAsync leaves the
        // handler, and finally only clears _busy.
        try
        {
            var response = await this.Settings.RedeemLicenseAsync(_token.Trim()).ConfigureAwait(true);

            if (response.Success)
            {
                _succeeded = true;
                _message = "Activation code applied.";
                // Clearing the code also disables Activate again until a new code is typed.
                _token = string.Empty;
                // Refreshing makes IsFree, Tier and Cadence, which the render reads, reflect the
                // redeemed code.
                await this.Entitlement.RefreshAsync().ConfigureAwait(true);
            }
            else
            {
                _succeeded = false;
                _message = "Couldn't apply that activation code. Check the code and try again.";
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Only reached when IsFree is false. Any tier other than Complete shows plain "WeltaVio".
    /// </summary>
    private static string DescribeTier(SubscriptionTier tier) =>
        tier == WeltaVio.Core.Entitlements.SubscriptionTier.Complete
            ? "WeltaVio Complete"
            : "WeltaVio";

    /// <summary>
    /// The leading space and dash let this text follow the tier text directly. Any cadence other
    /// than Annual adds nothing.
    /// </summary>
    private static string DescribeCadence(BillingCadence cadence) =>
        cadence == BillingCadence.Annual ? " — billed annually" : string.Empty;
}
