/*
 * Renders a settings section that lists, adds and removes auto-redact strings through
 * IRedactionClient, or a locked notice with a subscription link when the entitlement service
 * reports redaction as disabled. The loaded list, the draft pattern with its two flags, a busy
 * flag and an error message live in fields; render helpers read them and event handlers change
 * them, and Blazor re-renders after each handler completes. Initialization subscribes to
 * entitlement changes and loads the list only when enabled, and Dispose unsubscribes. Adding and
 * removing each go to the client and then reload the whole list instead of editing it locally,
 * while the busy flag keeps these calls from overlapping.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings tab for the auto-redact list — literal strings redacted in every chat, across all views.
/// <para>
/// Gated on <c>IEntitlementService.RedactionEnabled</c>; without it the tab shows a locked notice
/// with an upgrade link.
/// </para>
/// </summary>
public class AutoRedactConfig : Microsoft.AspNetCore.Components.ComponentBase, System.IDisposable
{
    /// <summary>
    /// Invoked after a successful add and reload, and only when a parent has bound a delegate.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter]
    public Microsoft.AspNetCore.Components.EventCallback OnManageRequested { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private IRedactionClient Redaction { get; set; } = default!;

    [Microsoft.AspNetCore.Components.Inject]
    private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Replaced as a whole by ReloadAsync and never edited in place; it stays empty until a load
    /// succeeds.
    /// </summary>
    private System.Collections.Generic.List<AutoRedactStringDto> _items = new();
    private string _newPattern = string.Empty;
    private bool _newWholeWord;
    /// <summary>
    /// The draft flags start as whole-word off and case-insensitive on, and they keep their values
    /// after an add because only the pattern is cleared.
    /// </summary>
    private bool _newCaseInsensitive = true;
    /// <summary>
    /// Disables the Add and Remove buttons while a request is pending; the handlers check it too,
    /// because a click can arrive before the disabled state has rendered.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null hides the alert. Failures set it, and each add or remove clears it before starting, but
    /// a successful reload does not clear it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// A whitespace-only draft such as "   " keeps Add disabled; the pattern is trimmed before it
    /// is sent.
    /// </summary>
    private bool CanAdd => !string.IsNullOrWhiteSpace(_newPattern);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-auto-redact");
        builder.AddAttribute(2, "data-testid", "settings-auto-redact");
        builder.AddAttribute(3, "data-zoom-target", "settings-auto-redact");
        builder.AddMarkupContent(4, "<h3 class=\"settings-section-title\">Always redact these everywhere</h3>");

        if (Entitlement.RedactionEnabled)
        {
            builder.AddMarkupContent(5,
                "<p class=\"settings-auto-redact-explainer\" data-testid=\"settings-auto-redact-explainer\">"
                + "These strings are redacted in every chat, across all views. Stored on this PC only.</p>");

            // Each region gives a helper its own sequence-number space, so the helpers can start
            // again from 0 without clashing with this method's numbers.
            builder.OpenRegion(6);
            RenderAddRow(builder);
            builder.CloseRegion();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "settings-auto-redact-flags");
            builder.OpenRegion(9);
            RenderFlagSwitch(builder, "settings-auto-redact-new-whole-word", "Whole word",
                _newWholeWord, value => _newWholeWord = value);
            builder.CloseRegion();
            builder.AddMarkupContent(10, " ");
            builder.OpenRegion(11);
            RenderFlagSwitch(builder, "settings-auto-redact-new-case-insensitive", "Case-insensitive",
                _newCaseInsensitive, value => _newCaseInsensitive = value);
            builder.CloseRegion();
            builder.CloseElement();

            builder.OpenRegion(12);
            RenderEntries(builder);
            builder.CloseRegion();

            var error = _error;
            if (error != null)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "settings-auto-redact-error");
                builder.AddAttribute(15, "data-testid", "settings-auto-redact-error");
                builder.AddAttribute(16, "role", "alert");
                builder.AddContent(17, error);
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenRegion(18);
            RenderLockedNotice(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private void RenderAddRow(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-auto-redact-add");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "text");
        builder.AddAttribute(4, "class", "settings-auto-redact-pattern-input");
        builder.AddAttribute(5, "data-testid", "settings-auto-redact-new-pattern");
        builder.AddAttribute(6, "placeholder", "A literal string to redact in every chat");
        builder.AddAttribute(7, "aria-label", "New auto-redact pattern");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_newPattern));
        // Binds on oninput rather than onchange, so _newPattern and CanAdd update on every
        // keystroke and the Add button enables while the user is typing.
        builder.AddAttribute(9, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _newPattern = value ?? string.Empty, _newPattern));
        // Tells the renderer that the browser changes "value" itself, so the diff compares against
        // what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(10, " ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn btn-primary settings-auto-redact-add-button");
        builder.AddAttribute(14, "data-testid", "settings-auto-redact-add");
        // True when the draft is blank or a request is pending.
        builder.AddAttribute(15, "disabled", !CanAdd || _busy);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        builder.AddContent(17, "Add");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFlagSwitch(
        RenderTreeBuilder builder,
        string testId,
        string label,
        bool value,
        System.Action<bool> setValue)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "settings-auto-redact-flag");
        builder.AddAttribute(2, "data-testid", testId);
        builder.AddAttribute(3, "role", "switch");
        // Set from the value at render time; it follows the checkbox because each change
        // re-renders the component.
        builder.AddAttribute(4, "aria-checked", value ? "true" : "false");

        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "checkbox");
        builder.AddAttribute(7, "checked", BindConverter.FormatValue(value));
        // The binder parses the checkbox state to a bool and passes it to the setter the caller
        // supplied, which writes one of the two draft flag fields.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();

        builder.AddMarkupContent(9, " ");
        builder.OpenElement(10, "span");
        builder.AddContent(11, label);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderEntries(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-auto-redact-count");
        builder.AddAttribute(2, "data-testid", "settings-auto-redact-count");
        builder.AddContent(3, _items.Count);
        builder.AddContent(4, " ");
        // Singular only for exactly one, for example "1 entry", "0 entries" and "3 entries".
        builder.AddContent(5, _items.Count == 1 ? "entry" : "entries");
        builder.CloseElement();

        // An empty list shows the hint and returns before the ul is opened, so no empty list
        // element is rendered.
        if (_items.Count == 0)
        {
            builder.AddMarkupContent(6,
                "<p class=\"settings-auto-redact-empty\" data-testid=\"settings-auto-redact-empty\">"
                + "No auto-redact patterns yet. Add one above.</p>");
            return;
        }

        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "settings-auto-redact-list");
        builder.AddAttribute(9, "data-testid", "settings-auto-redact-list");
        // Items reuse the same sequence numbers and carry no key, so the renderer matches rows by
        // position.
        foreach (var item in _items)
        {
            builder.OpenElement(10, "li");
            builder.AddAttribute(11, "class", "settings-auto-redact-item");
            builder.AddAttribute(12, "data-testid", "settings-auto-redact-item");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "settings-auto-redact-item-body");

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "settings-auto-redact-item-pattern");
            builder.AddAttribute(17, "data-testid", "settings-auto-redact-item-pattern");
            builder.AddContent(18, item.Pattern);
            builder.CloseElement();

            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "settings-auto-redact-item-added");
            builder.AddContent(22, "Added ");
            // Formatted with the invariant culture as a 24-hour timestamp to the minute; no
            // time-zone conversion happens here.
            builder.AddContent(23, item.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            builder.CloseElement();

            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "settings-auto-redact-item-flags");
            if (item.WholeWord)
            {
                builder.AddMarkupContent(27, "<span class=\"settings-auto-redact-item-flag\">whole word</span>");
            }
            if (item.CaseInsensitive)
            {
                builder.AddMarkupContent(28, "<span class=\"settings-auto-redact-item-flag\">case-insensitive</span>");
            }
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(29, " ");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "btn btn-sm btn-ghost settings-auto-redact-remove");
            builder.AddAttribute(33, "data-testid", "settings-auto-redact-remove");
            builder.AddAttribute(34, "disabled", _busy);
            builder.AddAttribute(35, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
            builder.AddContent(36, "Remove");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderLockedNotice(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-auto-redact-locked");
        builder.AddAttribute(2, "data-testid", "settings-auto-redact-locked");
        builder.AddContent(3, "Auto-redact is a WeltaVio Complete feature. ");

        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "settings-auto-redact-upgrade");
        builder.AddAttribute(6, "data-testid", "settings-auto-redact-upgrade");
        // Opens the subscription page in a new tab; the rel values keep that page from reaching
        // this window through window.opener.
        builder.AddAttribute(7, "href", Entitlement.SubscriptionUrl);
        builder.AddAttribute(8, "target", "_blank");
        builder.AddAttribute(9, "rel", "noopener noreferrer");
        builder.AddContent(10, "Get WeltaVio Complete");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        // Subscribes before the first await so that an entitlement change made during the initial
        // load still reaches this component.
        Entitlement.Changed += OnEntitlementChanged;
        if (Entitlement.RedactionEnabled)
        {
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Reloads only when the list is empty, so an already loaded list is not fetched again.
    /// StateHasChanged is still needed, because this is not a UI event, and it switches between the
    /// list and the locked notice.
    /// </summary>
    private void OnEntitlementChanged()
    {
        // InvokeAsync runs the work on the renderer's dispatcher, since the Changed event can be
        // raised outside it.
        _ = InvokeAsync(async () =>
        {
            if (Entitlement.RedactionEnabled && _items.Count == 0)
            {
                await ReloadAsync();
            }
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        // Detaches the handler so the entitlement service stops calling back into a component that
        // has been removed.
        Entitlement.Changed -= OnEntitlementChanged;
    }

    /// <summary>
    /// On failure the previous _items stays in place and only the error is set; cancellation is not
    /// caught and propagates to the caller.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadAsync()
    {
        try
        {
            var loaded = await Redaction.ListAutoRedactsAsync();
            // Copied into a new list, so the field holds its own list rather than the collection
            // the client returned.
            _items = new System.Collections.Generic.List<AutoRedactStringDto>(loaded);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            _error = "Couldn't load auto-redact strings.";
        }
    }

    /// <summary>
    /// The guard repeats the button's disabled condition, because a click can arrive before the
    /// disabled state renders.
    /// </summary>
    private async System.Threading.Tasks.Task AddAsync()
    {
        if (!CanAdd || _busy)
        {
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            var created = await Redaction.AddAutoRedactAsync(
                _newPattern.Trim(),
                wholeWord: _newWholeWord,
                caseInsensitive: _newCaseInsensitive);
            // A null result counts as a failure; the draft is kept so the user can try again, and
            // the finally block still clears _busy.
            if (created is null)
            {
                _error = "Couldn't add that pattern. Try again.";
                return;
            }
            // The draft is cleared only after the client returns an entry, and the flags are left
            // as they were.
            _newPattern = string.Empty;
            await ReloadAsync();
            if (OnManageRequested.HasDelegate)
            {
                await OnManageRequested.InvokeAsync();
            }
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            _error = "Couldn't add that pattern. Try again.";
        }
        finally
        {
            // Runs on every exit path, including the early return on a null result and
            // cancellation, so the buttons do not stay disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// The item is the one captured when its row was rendered, and only its StringId is sent to the
    /// client.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveAsync(AutoRedactStringDto item)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            await Redaction.RemoveAutoRedactAsync(item.StringId);
            // The list is reloaded from the client rather than edited locally, so the view shows
            // the stored set after removal.
            await ReloadAsync();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            _error = "Couldn't remove that pattern. Try again.";
        }
        finally
        {
            _busy = false;
        }
    }
}
