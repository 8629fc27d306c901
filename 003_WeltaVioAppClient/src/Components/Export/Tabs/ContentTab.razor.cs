using Microsoft.AspNetCore.Components;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export.Tabs;

// Code-behind for the Content tab. Options in order: messages (timestamps,
// sender names + frequency, delivery status), reactions + detail, inline
// replies, link previews (+ URL), attachments.
public partial class ContentTab
{
    [Parameter, EditorRequired] public ExportTemplate Template { get; set; } = null!;
    [Parameter] public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// Passed through unchanged to AttachmentInclusion; this tab does not read it.
    /// </summary>
    [Parameter] public bool MetadataCsvEnabled { get; set; }

    [Parameter] public bool FullResAttachmentBundleEnabled { get; set; }

    private static readonly Choice<SenderNameFrequency>[] SenderFrequencies =
    [
        new(SenderNameFrequency.EveryMessage, "Every message",
            "export-content-sender-frequency-every"),
        new(SenderNameFrequency.FirstInRun, "First in run",
            "export-content-sender-frequency-first"),
    ];

    /// <summary>
    /// Array order is the order the options appear in the dropdown; the selected option is the one
    /// whose Value equals the template's current level.
    /// </summary>
    private static readonly Choice<ReactionDetailLevel>[] ReactionDetailLevels =
    [
        new(ReactionDetailLevel.Full, "Who reacted, and when",
            "export-content-reaction-detail-full"),
        new(ReactionDetailLevel.Compact, "Who reacted",
            "export-content-reaction-detail-compact"),
        new(ReactionDetailLevel.Minimal, "Just the emoji",
            "export-content-reaction-detail-minimal"),
        new(ReactionDetailLevel.Footnote, "In a footnote at the bottom",
            "export-content-reaction-detail-footnote"),
    ];

    // The sub-controls' wrappers stay in the markup but collapse away while the
    // governing field is off.
    private static string Reserved(bool active) =>
        active ? string.Empty : "export-reserved--hidden";

    /// <summary>
    /// Writes straight into the Template instance the parent passed in, so the parent already holds
    /// the change when it is notified; no copy is made here.
    /// </summary>
    private async Task Set(Action<ExportTemplate> mutate)
    {
        mutate(Template);
        // Must follow the mutation; invoking first would let the parent re-render from the old
        // values.
        await TemplateChanged.InvokeAsync();
    }

    // One option in a single-select group (value plus its display label and
    // test hook), feeding the template's discrete ReactionDetailLevel and
    // SenderNameFrequency values.
    private sealed record Choice<TValue>(TValue Value, string Label, string TestId);
}
