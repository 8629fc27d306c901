/*
 * Draws the chat header's sensitive-content banner: a hide/show toggle, the hidden-item count, a
 * workspace panel toggle and previous/next buttons. All displayed state comes from the injected
 * IChatRedactionState, and nothing renders when ShouldShowRedactionCluster returns false for the
 * redaction feature flag. The toggle buttons write back through SetRedacted and SetWorkspaceOpen,
 * and re-rendering follows the Changed events of both the redaction state and the entitlement
 * service; these are subscribed in OnInitialized and removed in Dispose. Moving between hidden
 * items is left to the host, which receives -1 or 1 through OnNavigate.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// The top-of-chat redaction <c>Sensitive content</c> segment — a framed banner
/// carrying the hidden/revealed toggle (<see cref="IChatRedactionState.IsRedacted"/>),
/// the total hidden-item count, the workspace open/close toggle, and Previous /
/// Next navigation between hidden items.
/// </summary>
/// <remarks>
/// The cluster reads <see cref="IChatRedactionState"/> and displays its live
/// <see cref="IChatRedactionState.TotalHiddenCount"/>.
/// </remarks>
public class ChatHeaderRedactionCluster : ComponentBase, IDisposable
{
    /// <summary>Fired with -1 for the previous hidden item and 1 for the next.</summary>
    [Parameter]
    public EventCallback<int> OnNavigate { get; set; }

    [Inject]
    private IChatRedactionState RedactionState { get; set; } = default!;

    [Inject]
    private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Names the action a click performs, which is the opposite of the current state: while
    /// redacted, the button offers "Show redacted content".
    /// </summary>
    private string ToggleActionLabel =>
        RedactionState.IsRedacted ? "Show redacted content" : "Hide redacted content";

    private string PanelToggleLabel =>
        RedactionState.IsWorkspaceOpen ? "Close redactions panel" : "Open hidden content panel";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An early return leaves the tree empty; because Entitlement.Changed triggers a re-render,
        // the banner appears once the feature becomes enabled.
        if (!RedactionState.ShouldShowRedactionCluster(Entitlement.IsFeatureEnabled(WebFeature.Redaction)))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-header-redaction");
        builder.AddAttribute(2, "data-testid", "chat-toolbar-redaction");
        builder.AddAttribute(3, "role", "group");
        builder.AddAttribute(4, "aria-label", "Sensitive content");
        builder.AddMarkupContent(5, "<span class=\"chat-header-redaction-label\">Sensitive content</span>");

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", ToggleButtonClass(RedactionState.IsRedacted));
        builder.AddAttribute(9, "data-testid", "chat-toolbar-redaction-toggle");
        // bool.ToString gives "True" or "False", so it is lowercased to the "true"/"false" values
        // that aria-pressed uses.
        builder.AddAttribute(10, "aria-pressed", RedactionState.IsRedacted.ToString().ToLowerInvariant());
        builder.AddAttribute(11, "aria-label", ToggleActionLabel);
        builder.AddAttribute(12, "title", ToggleActionLabel);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRedactedAsync));
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "chat-header-redaction-glyph");
        builder.AddAttribute(16, "aria-hidden", "true");
        // The lock glyph is decorative and hidden from assistive technology; the aria-label
        // carries the meaning.
        builder.AddContent(17, RedactionState.IsRedacted ? "🔒" : "🔓");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "chat-header-redaction-count");
        builder.AddAttribute(20, "data-testid", "chat-toolbar-redaction-count");
        // The count and the word are separate content frames, so a count of 3 renders as "3
        // items".
        builder.AddContent(21, RedactionState.TotalHiddenCount);
        builder.AddContent(22, " items");
        builder.CloseElement();

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", ToggleButtonClass(RedactionState.IsWorkspaceOpen));
        builder.AddAttribute(26, "data-testid", "chat-toolbar-redaction-panel");
        builder.AddAttribute(27, "aria-pressed", RedactionState.IsWorkspaceOpen.ToString().ToLowerInvariant());
        builder.AddAttribute(28, "aria-label", PanelToggleLabel);
        builder.AddAttribute(29, "title", PanelToggleLabel);
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePanelAsync));
        builder.AddMarkupContent(31, "<span class=\"chat-header-redaction-glyph\" aria-hidden=\"true\">☰</span>");
        builder.CloseElement();

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "btn btn-toggle chat-header-redaction-button chat-header-redaction-nav");
        builder.AddAttribute(35, "data-testid", "chat-toolbar-redaction-prev");
        builder.AddAttribute(36, "aria-label", "Previous hidden item");
        builder.AddAttribute(37, "title", "Previous hidden item (Shift+F3)");
        // Each nav button passes a fixed direction; the F3 and Shift+F3 shortcuts appear only in
        // the title text and are not bound here.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(-1)));
        builder.AddMarkupContent(39, "<span class=\"chat-header-redaction-glyph\" aria-hidden=\"true\">‹</span>");
        builder.CloseElement();

        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "btn btn-toggle chat-header-redaction-button chat-header-redaction-nav");
        builder.AddAttribute(43, "data-testid", "chat-toolbar-redaction-next");
        builder.AddAttribute(44, "aria-label", "Next hidden item");
        builder.AddAttribute(45, "title", "Next hidden item (F3)");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(1)));
        builder.AddMarkupContent(47, "<span class=\"chat-header-redaction-glyph\" aria-hidden=\"true\">›</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// For true the result is "btn btn-toggle chat-header-redaction-button is-on"; for false,
    /// concatenating null leaves only the base classes plus a trailing space.
    /// </summary>
    private static string ToggleButtonClass(bool isOn) =>
        "btn btn-toggle chat-header-redaction-button " + (isOn ? "is-on" : null);

    protected override void OnInitialized()
    {
        RedactionState.Changed += OnStateChanged;
        Entitlement.Changed += OnStateChanged;
    }

    private Task ToggleRedactedAsync()
    {
        // Only the shared state changes; the new pressed state and label are read back from
        // RedactionState on render.
        RedactionState.SetRedacted(!RedactionState.IsRedacted);
        return Task.CompletedTask;
    }

    private Task TogglePanelAsync()
    {
        RedactionState.SetWorkspaceOpen(!RedactionState.IsWorkspaceOpen);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The events may be raised outside the renderer's context, so StateHasChanged is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Unsubscribing keeps the injected services from calling back into a disposed component.
        RedactionState.Changed -= OnStateChanged;
        Entitlement.Changed -= OnStateChanged;
    }
}
