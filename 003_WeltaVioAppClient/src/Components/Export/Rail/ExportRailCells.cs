using WeltaVio.App.Client.Components.Export.Inspector;

namespace WeltaVio.App.Client.Components.Export.Rail;

/// <summary>
/// The eight vertical tabs of the shared-file export editor rail.
/// Two always-visible plain structural sections (<see cref="Template"/> and <see cref="Scope"/> — no
/// progressive-disclosure chevron) followed by six chevron sections reused from the inspector's
/// <see cref="InspectorGroup"/>. A section is either (a) a structural section with no <see cref="InspectorGroup"/>
/// (<see cref="Template"/>, <see cref="Scope"/>) or (b) a chevron group reused from the inspector.
/// </summary>
/// <remarks>
/// The rail order (Template, Scope, Look, Page, Content, Transcript, Header, Legal) reuses the Inspector groups
/// (Messages, Look, Page, Details, HeaderFooter, Legal) with: <see cref="InspectorGroup.Messages"/> shown as
/// <see cref="ExportRailCell.Transcript"/> (visible vocabulary), <see cref="InspectorGroup.Details"/> shown
/// as <see cref="ExportRailCell.Content"/> (visible vocabulary), the header and footer kept in a single
/// <see cref="ExportRailCell.HeaderFooter"/> cell (one section), and two new structural cells
/// (<see cref="ExportRailCell.Template"/>, <see cref="ExportRailCell.Scope"/>) prepended.
/// <para>
/// <b>Test ids:</b> the two structural sections carry dedicated <c>export-rail-tab-{name}</c> /
/// <c>export-rail-panel-{name}</c> ids; the six chevron cells reuse the row and panel ids of their
/// <see cref="InspectorGroup"/> descriptor, so browser tests select them with the same selectors the inspector uses.
/// </para>
/// </remarks>
public enum ExportRailCell
{
    /// <summary>Preset radio group + Save / Update / Delete + template metadata + Edit scope affordance. Not a
    /// progressive-disclosure section — always visible (structural anchor, not a content group).</summary>
    Template,
    /// <summary>Collapsed read-only sentence for conversation / date range / format. Not a progressive-disclosure
    /// section — always visible (structural anchor, not a content group).</summary>
    Scope,
    /// <summary>Bubble style, colours, fonts, zoom, theme.</summary>
    Look,
    /// <summary>Paper size, orientation, margins, columns, output mode.</summary>
    Page,
    /// <summary>Timestamps, senders, reactions, replies, link previews, delivery status, thumbnails.</summary>
    Content,
    /// <summary>Date range, exact dates, attachment-only. Shown for <see cref="InspectorGroup.Messages"/>
    /// (visible vocabulary).</summary>
    Transcript,
    /// <summary>Header and footer (merged — single section).</summary>
    HeaderFooter,
    /// <summary>Bates, manifest, PDF/A, affidavit, metadata CSV, attachment list, provenance, matter binding.</summary>
    Legal
}

/// <summary>
/// Static <see cref="ExportRailCell"/> descriptor table for the eight `ExportRail` rail buttons (the two structural
/// sections <see cref="ExportRailCell.Template"/> and <see cref="ExportRailCell.Scope"/> plus the six reused
/// <see cref="InspectorGroup"/> chevron groups) and lookup helpers. Pure static helpers — no state.
/// </summary>
public static class ExportRailCells
{
    /// <summary>Default rail selection on first paint — the <see cref="ExportRailCell.Template"/> structural section
    /// (matches the new editor's structural-anchor reading order).</summary>
    public const ExportRailCell Default = ExportRailCell.Template;

    /// <summary>The full rail order (Template, Scope, Look, Page, Content, Transcript, Header, Legal).
    /// Drives <c>@foreach</c> rendering of the rail buttons in <c>ExportRail</c>.</summary>
    public static readonly IReadOnlyList<CellDescriptor> All = new CellDescriptor[]
    {
        // Template structural section (new). `▤` sheet-fold glyph means "the document this export
        // produces". The row test-id + panel test-id live on this descriptor so the body renders the structural
        // sections via the same shared structure as the chevron groups.
        new CellDescriptor(ExportRailCell.Template, "Template", "Template", "▤", RowTestId: "export-rail-tab-template", PanelTestId: "export-rail-panel-template", Group: null),
        // Scope structural section (new).
        new CellDescriptor(ExportRailCell.Scope, "Scope", "Scope", "◴", RowTestId: "export-rail-tab-scope", PanelTestId: "export-rail-panel-scope", Group: null),
        Group(ExportRailCell.Look, "Look", "◐", InspectorGroup.Look),
        Group(ExportRailCell.Page, "Page", "□", InspectorGroup.Page),
        // Content (renamed from Details; same InspectorGroup.Details underlying group — visible vocabulary
        // only).
        Group(ExportRailCell.Content, "Content", "≡", InspectorGroup.Details),
        // Transcript (renamed from Messages; same InspectorGroup.Messages underlying group).
        Group(ExportRailCell.Transcript, "Transcript", "≣", InspectorGroup.Messages),
        // Header (merged with Footer — single section; InspectorGroup.HeaderFooter is reused).
        Group(ExportRailCell.HeaderFooter, "Header", "⌸", InspectorGroup.HeaderFooter),
        Group(ExportRailCell.Legal, "Legal", "⚖", InspectorGroup.Legal)
    };

    /// <summary>Look up a <see cref="CellDescriptor"/> by <see cref="ExportRailCell"/> value. Throws if the cell is not
    /// one of the eight valid values — invariant.</summary>
    public static CellDescriptor For(ExportRailCell cell) =>
        All.Single(c => c.Cell == cell);

    /// <summary>Look up a <see cref="CellDescriptor"/> by the reused <see cref="InspectorGroup"/> value (for the six
    /// chevron groups). Useful when the body wants to share descriptor state with a rail button. Throws if the group
    /// has no rail cell.</summary>
    public static CellDescriptor For(InspectorGroup group) =>
        All.Single(c => c.Group == group);

    /// <summary>The accessible panel element id for a rail cell. Use the SAME id the body chevron uses for the reused
    /// chevron groups (e.g. <c>export-inspector-panel-page</c> for Page) so the tab's <c>aria-controls</c> points
    /// directly at the existing element. For structural sections (no <see cref="InspectorGroup"/>) synthesize an id
    /// from the cell's lowercase name (e.g. <c>export-rail-panel-template</c>). Single authority for the
    /// tab-to-panel contract.</summary>
    public static string PanelElementId(CellDescriptor descriptor) =>
        descriptor.Group is { } group
            ? InspectorGroupSummaries.PanelElementId(group)
            : $"export-rail-panel-{descriptor.Cell.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Builds a chevron cell from the matching InspectorGroupSummaries descriptor, so FullLabel,
    /// RowTestId and PanelTestId always follow that table and only the short rail label and glyph
    /// are set here. For example, Content gets FullLabel "Details" and the row id
    /// "export-editor-tab-content" from the Details row.
    /// </summary>
    private static CellDescriptor Group(ExportRailCell cell, string label, string glyph, InspectorGroup group)
    {
        // Single throws if the group has no row, or more than one, in InspectorGroupSummaries.All.
        // This runs while the static All array is being built, so a missing group fails the whole
        // ExportRailCells type initializer, not just one lookup. That table must therefore be
        // initialized before this one is first used.
        var descriptor = InspectorGroupSummaries.All.Single(g => g.Group == group);
        // The caller's label is the short visible caption, and descriptor.Label becomes the
        // accessible FullLabel. Swapping the two would put "Legal & evidence" on the narrow rail
        // button and "Legal" in the aria-label.
        return new CellDescriptor(cell, label, descriptor.Label, glyph, descriptor.RowTestId, descriptor.PanelTestId, group);
    }

    /// <summary>Per-cell descriptor carrying the rail button label, accessible full name, glyph, browser-test ids, and
    /// (for the six chevron-bearing cells) the underlying <see cref="InspectorGroup"/> enum value. Every rail button is
    /// a flat section.
    /// The two structural cells (<see cref="ExportRailCell.Template"/>, <see cref="ExportRailCell.Scope"/>) carry
    /// Group == null so the body skips the chevron wiring and renders the structural section via the same shared
    /// structure as the chevron groups.</summary>
    /// <param name="Cell">The rail's identifying enum value (one of the eight).</param>
    /// <param name="Label">Visible button caption (&lt;span class="export-rail-label"&gt;; aria-hidden). Short on
    /// purpose so the rail stays narrow; use <paramref name="FullLabel"/> for the button's accessible name and visible
    /// section heading rendering.</param>
    /// <param name="FullLabel">Accessible name (button aria-label) and the visible section-heading and chevron-toggle
    /// caption. For the structural cells the same as the label (Template, Scope). For reused cells, the label of the
    /// matching <see cref="InspectorGroupSummaries.GroupDescriptor"/>.</param>
    /// <param name="Glyph">Paired glyph carrying the section semantic in colour-independent shape (one glyph per cell —
    /// `▤` Template, `◴` Scope, `◐` Look, `□` Page, `≡` Content, `≣` Transcript, `⌸` Header, `⚖` Legal).</param>
    /// <param name="RowTestId">Element id on the rail button (<c>export-rail-tab-*</c> for the structural cells; the
    /// reused group's row id for the six chevron cells).</param>
    /// <param name="PanelTestId">Element id on the body panel that the rail button controls (the structural section for
    /// Template/Scope, the reused chevron panel for the six groups).</param>
    /// <param name="Group">The reused <see cref="InspectorGroup"/> value for the six chevron-bearing cells; null for
    /// the two structural cells (Template, Scope) — they have no chevron.</param>
    public sealed record CellDescriptor(
        ExportRailCell Cell,
        string Label,
        string FullLabel,
        string Glyph,
        string RowTestId,
        string PanelTestId,
        InspectorGroup? Group);
}
