using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export.Inspector;

/// <summary>
/// Single authority for the export inspector
/// grammar contract: groups, default selection, test-id + accessible panel names, and per-group
/// compact summaries. Pure static helpers — no Blazor reactive state (consumers take <c>ExportTemplate</c> and the
/// wrap-up prop as parameters; the static-host constraint keeps the functions trivially testable).
/// <para>
/// <b>Why flat 6 groups:</b> Page setup and Look/colors all read "how this render looks", so the
/// Page-child + Look-sibling split (former labels "Page & Print" + "Look & Colors") was grouping the WRONG axis. The
/// six higher-level groups express the user's mental axes — what's in it (Messages), how it looks (Look), the page
/// (Page), what content surfaces (Details), chrome (HeaderFooter), and legal/evidence (Legal).
/// </para>
/// <para>
/// <b>Rename mapping:</b> the export rail shows <c>Messages</c> as <c>Transcript</c>,
/// <c>Details</c> as <c>Content</c> and <c>HeaderFooter</c> as <c>Header</c>; the enum values, labels, test-ids, and
/// panel-element-ids here are unchanged so the underlying behavioral contract stays bit-compatible.
/// </para>
/// </summary>
public static class InspectorGroupSummaries
{
    /// <summary>Default group when a template is first loaded / the selection reset fires (Look opens first because
    /// appearance is the most common edit).</summary>
    public const InspectorGroup Default = InspectorGroup.Look;

    /// <summary>Element id of the ARIA inspector live region.</summary>
    public const string LiveRegionTestId = "export-inspector-live";

    /// <summary>Element id of the inspector's summary slot (the live region's text content carries the same compact
    /// tab-row summary so screen readers hear the updated context after a keyboard open/close).</summary>
    public const string SummaryTestId = "export-inspector-summary";

    /// <summary>Summary for the Messages tab when no message summary is available.</summary>
    public const string MessagesFallbackSummary = "Date range and format";

    /// <summary>Empty <see cref="InspectorGroup.Details"/> summary copy (every Details flag off).</summary>
    public const string NothingIncludedSummary = "Nothing included";

    /// <summary>Empty header/footer and legal summary copy.</summary>
    public const string OffSummary = "Off";

    /// <summary>Per-group capacity for named features in the Details summary before switching to a generic count tail.</summary>
    public const int MaxNamedDetails = 3;

    /// <summary>Per-group capacity for named premium features in the Legal summary before switching to a generic count
    /// tail.</summary>
    public const int MaxNamedLegal = 3;

    /// <summary>Tab-row honesty for per-edge margins. When
    /// <c>MarginLeft/Right/Bottom</c> diverge from Top the tab must
    /// NOT claim a single value; it reads "Mixed margins" instead. Constant carried with the other
    /// group-summary strings here (single authority for every tab summary).</summary>
    public const string MixedMarginsLabel = "Mixed margins";

    /// <summary>Separator between the parts of a summary.</summary>
    private const string Separator = " · ";

    /// <summary>Default header left / right / footer left / right format-string sentinels — a compact formatting display
    /// uses these to surface "custom format string" without flooding the summary row with the raw format text.</summary>
    private const string DefaultHeaderLeft = "{ConversationName}";

    /// <summary>See <see cref="DefaultHeaderLeft"/>.</summary>
    private const string DefaultHeaderCenter = "";

    /// <summary>See <see cref="DefaultHeaderLeft"/>.</summary>
    private const string DefaultHeaderRight = "{DateRange}";

    /// <summary>See <see cref="DefaultHeaderLeft"/>.</summary>
    private const string DefaultFooterLeft = "Exported from WeltaVio";

    /// <summary>See <see cref="DefaultHeaderLeft"/>.</summary>
    private const string DefaultFooterCenter = "";

    /// <summary>See <see cref="DefaultHeaderLeft"/>.</summary>
    private const string DefaultFooterRight = "Page {PageNumber} of {TotalPages}";

    /// <summary>Suffix appended to the header/footer summary when custom format strings are in use.</summary>
    private const string CustomLabel = "custom";

    /// <summary>Stable v1 order of the six flat inspector groups (higher-level mental-model axes). Drives
    /// <c>@foreach</c> in the inspector shell, plus
    /// every test that needs the canonical tab order ("tab order = group order = default-open order").</summary>
    public static readonly IReadOnlyList<GroupDescriptor> All = new[]
    {
        new GroupDescriptor(InspectorGroup.Messages, "Messages", "export-inspector-group-messages", "export-inspector-panel-messages"),
        new GroupDescriptor(InspectorGroup.Look, "Look", "export-editor-tab-style", "export-inspector-panel-look"),
        new GroupDescriptor(InspectorGroup.Page, "Page", "export-editor-tab-page", "export-inspector-panel-page"),
        new GroupDescriptor(InspectorGroup.Details, "Details", "export-editor-tab-content", "export-inspector-panel-details"),
        new GroupDescriptor(InspectorGroup.HeaderFooter, "Header & footer", "export-editor-tab-header-footer", "export-inspector-panel-header-footer"),
        new GroupDescriptor(InspectorGroup.Legal, "Legal & evidence", "export-editor-tab-legal", "export-inspector-panel-legal")
    };

    /// <summary>Stable element id for the panel of a given group, so the demand-flush / closed-tree tests can look up
    /// exactly
    /// one panel without a brittle CSS class query. Format: <c>export-inspector-panel-{name}</c>.</summary>
    public static string PanelElementId(InspectorGroup group) =>
        $"export-inspector-panel-{group.ToString().ToLowerInvariant()}";

    /// <summary>Compact one-line summary for <paramref name="group"/> given the current
    /// <paramref name="template"/> (never
    /// null by precondition) and the wrap-up's projected <paramref name="messagesSummary"/>. The Messages tab treats
    /// empty /
    /// null
    /// input as "no summary yet" and falls back to <see cref="MessagesFallbackSummary"/> per the wrap-up display
    /// contract.</summary>
    public static string For(InspectorGroup group, ExportTemplate template, string? messagesSummary) => group switch
    {
        InspectorGroup.Messages => Messages(messagesSummary),
        InspectorGroup.Look => Look(template),
        InspectorGroup.Page => Page(template),
        InspectorGroup.Details => Details(template),
        InspectorGroup.HeaderFooter => HeaderFooter(template),
        InspectorGroup.Legal => Legal(template),
        _ => string.Empty
    };

    /// <summary>Compact scope string for the saved-template context bar. Composed of two parts separated by " · ":
    /// the preset label (uses <see cref="DateRangePresets.LabelFor"/> as single authority), replaced by the Free-plan
    /// window label when <paramref name="clamped"/> is true, and the
    /// <see cref="ExportOutputModeLabels.LabelFor"/> label.</summary>
    public static string Scope(DateRangePreset preset, WeltaVio.Core.Models.Enums.ExportOutputMode mode, bool clamped, int windowDays)
    {
        // When clamped is true, the chosen preset is not shown at all and windowDays alone sets
        // the label. For example, clamped with 30 gives "Last 30 days (Free plan) · " followed by
        // the mode label.
        var presetLabel = clamped ? $"Last {windowDays} days (Free plan)" : DateRangePresets.LabelFor(preset);
        return string.Join(Separator, presetLabel, ExportOutputModeLabels.LabelFor(mode));
    }

    /// <summary>
    /// A whitespace-only summary counts as missing, the same as null or empty, and gets the
    /// fallback text.
    /// </summary>
    private static string Messages(string? messagesSummary) =>
        string.IsNullOrWhiteSpace(messagesSummary) ? MessagesFallbackSummary : messagesSummary;

    /// <summary>
    /// For example, rounded bubbles, full colour and a body size of 11 give "Bubbles · Full colour
    /// · 11 pt".
    /// </summary>
    private static string Look(ExportTemplate template) =>
        string.Join(
            Separator,
            BubbleStyleLabel(template.BubbleStyle),
            ColorSchemeLabel(template.BubbleColorScheme),
            // Look summary exposes the FontSizeBody value so the operator sees the saved export body size
            // at a glance. The summary string is plain text rendered through Blazor's interpolation (auto-escapes the
            // rendered output) — no markup.
            $"{template.FontSizeBody} pt");

    private static string Page(ExportTemplate template) =>
        // Summary tab-row honesty. Margins are stored per edge
        // (`MarginTop/Bottom/Left/Right`): equal edges show a single value; divergent edges show `Mixed margins` so
        // the tab reads truthfully.
        string.Join(
            Separator,
            template.PageSize.ToString(),
            template.Orientation.ToString(),
            ColumnsLabel(template.LayoutColumns),
            MarginsLabel(template));

    /// <summary>
    /// Edges are compared with exact ==, so values that differ only slightly still count as mixed.
    /// </summary>
    private static string MarginsLabel(ExportTemplate template)
    {
        var equalEdges = template.MarginTop == template.MarginBottom
            && template.MarginTop == template.MarginLeft
            && template.MarginTop == template.MarginRight;
        // InvariantCulture and "0.##" keep a dot as the decimal mark, drop trailing zeros and
        // round to two places. For example, 0.75 gives "0.75in", 1.0 gives "1in" and 0.125 gives
        // "0.13in".
        return equalEdges
            ? template.MarginTop.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "in"
            : MixedMarginsLabel;
    }

    /// <summary>
    /// Flags are appended in a fixed order, so the Take below always names the first enabled ones
    /// in that order.
    /// </summary>
    private static string Details(ExportTemplate template)
    {
        // Linear check-build so the order mirrors the product's operator-visible scan path (timestamps → identity →
        // engagement
        // signals → content artifacts). Cap at MaxNamedDetails with a "+N more" tail so long feature lists stay short
        // (every feature still discoverable in the
        // inspector
        // body even when the tab can't name them).
        var names = new List<string>();
        if (template.ShowTimestamps)
        {
            names.Add("Timestamps");
        }

        if (template.IncludeSenderNames)
        {
            names.Add("Sender names");
        }

        if (template.IncludeReactions)
        {
            names.Add("Reactions");
        }

        if (template.IncludeInlineReplies)
        {
            names.Add("Replies");
        }

        if (template.IncludeLinkPreviews)
        {
            names.Add("Link previews");
        }

        if (template.IncludeDeliveryStatus)
        {
            names.Add("Delivery status");
        }

        if (template.EmbedImageThumbnails)
        {
            names.Add("Thumbnails");
        }

        // This early return keeps the join below from producing an empty summary string.
        if (names.Count == 0)
        {
            return NothingIncludedSummary;
        }

        // With five flags on, this keeps "Timestamps · Sender names · Reactions" and adds "+2
        // more". With three or fewer, no tail is added.
        var summaryText = names.Take(MaxNamedDetails).ToList();
        var extra = names.Count - summaryText.Count;
        if (extra > 0)
        {
            summaryText.Add($"+{extra} more");
        }

        return string.Join(Separator, summaryText);
    }

    /// <summary>
    /// For example, header on and footer off with an edited HeaderLeft gives "Header only ·
    /// custom". The same edit with both off gives "Off".
    /// </summary>
    private static string HeaderFooter(ExportTemplate template)
    {
        // `custom` displays ONLY when a header/footer is actually emitted (either
        // ShowHeader
        // OR ShowFooter is true): the summary does not advertise format strings the operator can't see because
        // chrome is off.
        var lineCount = template.ShowHeader && template.ShowFooter
            ? "Header and footer"
            : template.ShowHeader ? "Header only"
            : template.ShowFooter ? "Footer only"
            : OffSummary;

        // Returning early skips the format-string comparison when neither header nor footer is on.
        // Custom strings then never add the "custom" suffix to "Off".
        var emits = template.ShowHeader || template.ShowFooter;
        if (!emits)
        {
            return lineCount;
        }

        // The check is ordinal and case-sensitive, and it covers all six slots even when only one
        // of header or footer is shown. An edited footer string can therefore mark a header-only
        // summary as custom.
        var hasCustomFormats = HasCustomFormatStrings(template);
        return hasCustomFormats ? $"{lineCount} · {CustomLabel}" : lineCount;
    }

    /// <summary>
    /// A null slot never equals its default, so it counts as custom. That includes the centre
    /// slots, whose default is an empty string.
    /// </summary>
    private static bool HasCustomFormatStrings(ExportTemplate template) =>
        !string.Equals(template.HeaderLeft, DefaultHeaderLeft, StringComparison.Ordinal) ||
        !string.Equals(template.HeaderCenter, DefaultHeaderCenter, StringComparison.Ordinal) ||
        !string.Equals(template.HeaderRight, DefaultHeaderRight, StringComparison.Ordinal) ||
        !string.Equals(template.FooterLeft, DefaultFooterLeft, StringComparison.Ordinal) ||
        !string.Equals(template.FooterCenter, DefaultFooterCenter, StringComparison.Ordinal) ||
        !string.Equals(template.FooterRight, DefaultFooterRight, StringComparison.Ordinal);

    /// <summary>
    /// The order here sets which three items are named first. Bates and manifest always lead, and
    /// matter binding is the first to fall into "+N more".
    /// </summary>
    private static string Legal(ExportTemplate template)
    {
        // Premium / legal-process toggles only (Free may SEE them as disabled,
        // but the summary names what's SELECTED, not what's available).
        var names = new List<string>();
        if (template.BatesNumbering)
        {
            names.Add("Bates");
        }

        // Any non-None mode adds exactly one name, so hashes do not add a second item.
        if (template.ManifestMode != ManifestMode.None)
        {
            names.Add(ManifestLabel(template.ManifestMode));
        }

        if (template.IncludeAffidavitCoverPage)
        {
            names.Add("Affidavit");
        }

        if (template.OutputFormatPdfA)
        {
            names.Add("PDF/A");
        }

        if (template.IncludeMetadataCsv)
        {
            names.Add("Metadata CSV");
        }

        if (template.IncludeFullResAttachments)
        {
            names.Add("Full-res attachments");
        }

        if (template.IncludeDeviceProvenanceFooter)
        {
            names.Add("Provenance footer");
        }

        if (template.IncludeAttachmentList)
        {
            names.Add("Attachment list");
        }

        if (HasMatterBinding(template))
        {
            names.Add("Matter binding");
        }

        if (names.Count == 0)
        {
            return OffSummary;
        }

        // Clamp to MaxNamedLegal-then-"+N more" for the legal tab, the same discipline as
        // the Details tab; the body still names every artifact so the operator finds them on the scroll.
        var summaryText = names.Take(MaxNamedLegal).ToList();
        // For example, with Bates, PDF/A, Metadata CSV and Attachment list on, the result is
        // "Bates · PDF/A · Metadata CSV · +1 more".
        var extra = names.Count - summaryText.Count;
        if (extra > 0)
        {
            summaryText.Add($"+{extra} more");
        }

        return string.Join(Separator, summaryText);
    }

    /// <summary>
    /// Any one non-blank case or attorney field counts as a binding, and whitespace-only values do
    /// not count.
    /// </summary>
    private static bool HasMatterBinding(ExportTemplate template) =>
        !string.IsNullOrWhiteSpace(template.CaseName) ||
        !string.IsNullOrWhiteSpace(template.CaseNumber) ||
        !string.IsNullOrWhiteSpace(template.AttorneyName) ||
        !string.IsNullOrWhiteSpace(template.AttorneyBarNumber) ||
        !string.IsNullOrWhiteSpace(template.Jurisdiction);

    /// <summary>
    /// Values not listed here fall back to the raw enum name, so a new enum member still gives a
    /// non-empty label.
    /// </summary>
    private static string BubbleStyleLabel(BubbleStyle style) => style switch
    {
        BubbleStyle.RoundedBubbles => "Bubbles",
        BubbleStyle.FlatRows => "Flat rows",
        BubbleStyle.Transcript => "Transcript",
        _ => style.ToString()
    };

    private static string ColorSchemeLabel(BubbleColorScheme scheme) => scheme switch
    {
        BubbleColorScheme.FullColor => "Full colour",
        BubbleColorScheme.InkSaving => "Ink-saving",
        // Mixed (and any hypothetical future enum value) preserves the raw enum name so the operator sees
        // what's saved on the template — silent scheme data would let the export editor lock into state the user can't
        // read.
        _ => scheme.ToString()
    };

    /// <summary>
    /// Values not listed here show the raw enum name rather than a column count.
    /// </summary>
    private static string ColumnsLabel(LayoutColumns columns) => columns switch
    {
        LayoutColumns.Single => "1 col",
        LayoutColumns.Two => "2 col",
        _ => columns.ToString()
    };

    /// <summary>
    /// None is filtered out before Legal calls this, so the fallback here only covers values that
    /// are not listed.
    /// </summary>
    private static string ManifestLabel(ManifestMode mode) => mode switch
    {
        ManifestMode.ManifestOnly => "Manifest",
        ManifestMode.ManifestWithHashes => "Manifest + SHA-256",
        _ => mode.ToString()
    };

    /// <summary>Per-group static descriptor. The construction here makes it a one-row ledger that yields all the
    /// strings the
    /// inspector shell needs to render: tab-button label + test-ids + panel id. The inspector shell
    /// templates from <see cref="All"/> so another group is a one-line addition.</summary>
    /// <param name="Group">The enum value the consumer (shell host or summary function) keys by.</param>
    /// <param name="Label">Visible button label AND the accessible name fallback (when summary is empty).</param>
    /// <param name="RowTestId">Element id on the tab button (aria-pressed target for browser tests).</param>
    /// <param name="PanelTestId">Element id on the panel host.</param>
    public sealed record GroupDescriptor(InspectorGroup Group, string Label, string RowTestId, string PanelTestId);
}
