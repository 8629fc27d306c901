using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Multi-select conversation list plus a combined-vs-separate mode switcher — the
/// Batch export section, gated behind the paid plan.
///
/// <para>
/// <b>Inert state only.</b> This control never runs an export and issues no network
/// I/O. It owns the selected chat IDs and the output mode and hands both back to the
/// caller through <see cref="SelectedChatIdsChanged"/> and <see cref="ModeChanged"/>.
/// </para>
///
/// <para>
/// <b>Locked state</b> is entitlement-gated: while <see cref="LockedOverride"/> is
/// <c>null</c> the component resolves it from <see cref="IEntitlementService.IsFree"/>;
/// a supplied <see cref="LockedOverride"/> is authoritative. Locked renders disabled
/// controls plus an inline "Complete" upgrade link, and the handlers ignore input.
/// </para>
/// </summary>
public class BatchExport : ComponentBase
{
    /// <summary>One conversation the batch list may offer.</summary>
    /// <param name="ChatId">The conversation's ID — the value
    /// <see cref="SelectedChatIdsChanged"/> raises.</param>
    /// <param name="DisplayName">What the row renders — the conversation's title.</param>
    public sealed record BatchChat(string ChatId, string DisplayName);

    /// <summary>
    /// The conversations the caller offers.
    /// </summary>
    [Parameter]
    public IReadOnlyList<BatchChat> Chats { get; set; } = Array.Empty<BatchChat>();

    /// <summary>
    /// The caller's chat IDs currently in the selection. Defaults to empty.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string> SelectedChatIds { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Raised with the selection after every toggle.
    /// </summary>
    [Parameter]
    public EventCallback<IReadOnlyList<string>> SelectedChatIdsChanged { get; set; }

    /// <summary>
    /// The caller's combined-vs-separate mode:
    /// <see cref="BatchOutputMode.Combined"/> renders as one combined PDF,
    /// <c>Separate</c> as one PDF per conversation.
    /// </summary>
    [Parameter]
    public BatchOutputMode Mode { get; set; }

    /// <summary>
    /// Raised when the caller toggles the mode switcher — the same pattern
    /// <see cref="SelectedChatIdsChanged"/> uses.
    /// </summary>
    [Parameter]
    public EventCallback<BatchOutputMode> ModeChanged { get; set; }

    /// <summary>
    /// The effective locked-state gate. <c>null</c> defers to this component's own
    /// <see cref="IEntitlementService.IsFree"/> check; a supplied value is
    /// authoritative.
    /// </summary>
    [Parameter]
    public bool? LockedOverride { get; set; }

    [Inject]
    private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>
    /// A supplied override wins even when it is false, so a caller can unlock the control for a
    /// free account; only null reaches the entitlement check.
    /// </summary>
    private bool IsLocked => LockedOverride ?? Entitlement.IsFree;

    // The set the rendered checkboxes read. Seeded from the caller's
    // SelectedChatIds and kept in sync through SelectedChatIdsChanged.
    private HashSet<string> _selected = new(StringComparer.Ordinal);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-batch");
        builder.AddAttribute(2, "data-testid", "export-batch");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "export-batch-header");
        builder.AddMarkupContent(5, "<span class=\"export-field-label\">Batch export</span>");
        if (IsLocked)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "export-locked-badge");
            builder.AddAttribute(8, "data-testid", "export-batch-locked");
            builder.AddMarkupContent(9, "\r\n                Complete — ");
            builder.OpenElement(10, "a");
            // The upgrade link is outside the disabled fieldset, so it stays clickable while
            // everything in the body is locked.
            builder.AddAttribute(11, "href", Entitlement.SubscriptionUrl);
            builder.AddAttribute(12, "data-testid", "export-batch-upsell");
            builder.AddContent(13, "open this");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    ");

        builder.OpenElement(15, "fieldset");
        builder.AddAttribute(16, "class", "export-batch-body");
        // The disabled fieldset blocks the inputs in the browser; ToggleAsync and SetModeAsync
        // check IsLocked again so a stray event still changes nothing.
        builder.AddAttribute(17, "disabled", IsLocked);

        // With no conversations the mode switcher is not rendered either, so no mode can be chosen
        // for an empty list.
        if (Chats.Count == 0)
        {
            builder.AddMarkupContent(18, "<div class=\"export-batch-empty\" data-testid=\"export-batch-empty\">No conversations available.</div>");
        }
        else
        {
            builder.OpenElement(19, "ul");
            builder.AddAttribute(20, "class", "export-batch-list");
            foreach (var chat in Chats)
            {
                builder.OpenElement(21, "li");
                builder.AddAttribute(22, "class", "export-batch-row");
                builder.AddAttribute(23, "data-testid", "export-batch-row");
                builder.OpenElement(24, "label");
                builder.AddAttribute(25, "class", "export-toggle");
                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "type", "checkbox");
                builder.AddAttribute(28, "checked", _selected.Contains(chat.ChatId));
                builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this,
                    e => ToggleAsync(chat.ChatId, e)));
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                            ");
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "export-batch-name");
                builder.AddContent(33, chat.DisplayName);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "export-batch-mode");

            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "export-batch-mode-option");
            builder.AddAttribute(38, "data-testid", "export-batch-mode-combined");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "radio");
            builder.AddAttribute(41, "name", "export-batch-mode");
            // Both radios share one name, so the browser keeps at most one checked; the checked
            // state still comes from Mode on each render.
            builder.AddAttribute(42, "checked", Mode == BatchOutputMode.Combined);
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                () => SetModeAsync(BatchOutputMode.Combined)));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                    ");
            builder.AddMarkupContent(45, "<span>One combined PDF</span>");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                ");

            builder.OpenElement(47, "label");
            builder.AddAttribute(48, "class", "export-batch-mode-option");
            builder.AddAttribute(49, "data-testid", "export-batch-mode-separate");
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "type", "radio");
            builder.AddAttribute(52, "name", "export-batch-mode");
            builder.AddAttribute(53, "checked", Mode == BatchOutputMode.Separate);
            builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                () => SetModeAsync(BatchOutputMode.Separate)));
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n                    ");
            builder.AddMarkupContent(56, "<span>Separate PDF per conversation</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The set is rebuilt from the caller's list on every parameter pass, discarding local
        // toggles the caller did not echo back. Duplicate IDs in the list collapse to one, and
        // comparison is ordinal, so IDs differing only in case stay separate.
        _selected = new HashSet<string>(SelectedChatIds, StringComparer.Ordinal);
    }

    private async Task ToggleAsync(string chatId, ChangeEventArgs e)
    {
        if (IsLocked) return;

        if (e.Value is bool b && b)
        {
            _selected.Add(chatId);
        }
        else
        {
            _selected.Remove(chatId);
        }

        // A fresh list is passed, so the caller never holds the live set that later toggles
        // mutate. Its order follows the set, not the order of Chats.
        await SelectedChatIdsChanged.InvokeAsync(_selected.ToList());
    }

    private async Task SetModeAsync(BatchOutputMode mode)
    {
        if (IsLocked) return;

        // Mode is set locally so the radios reflect the choice even before the caller passes the
        // value back.
        Mode = mode;
        await ModeChanged.InvokeAsync(mode);
    }
}
