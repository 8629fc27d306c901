using WeltaVio.App.Client.Components.Export.Inspector;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export.Rail;

/// <summary>The per-rail-button status dot. Carries one of four states:
/// <see cref="None"/> (no indicator — the rail button has nothing to flag), <see cref="Unsaved"/>
/// (Template cell with a dirty live editor), <see cref="Changed"/> (a group's fields moved off the baseline —
/// per-group diff non-equal), <see cref="Premium"/> (Legal cell with any premium artifact wired:
/// BatesNumbering/IncludeAffidavitCoverPage/IncludeMetadataCsv/IncludeFullResAttachments/OutputFormatPdfA/ManifestMode
/// off-default).</summary>
public enum ExportRailDot { None, Unsaved, Changed, Premium }

/// <summary>Pure-function status-dot helpers keyed by the
/// <see cref="ExportRailCell"/> rail cell + the per-group diff <see cref="TemplateGroupDiff.IsDirty"/>.
/// <para>Algorithm per rail state-matrix: with no template loaded no cell shows a dot; the Template cell shows
/// <see cref="ExportRailDot.Unsaved"/> while the editor is dirty; for a chevron-bearing rail cell, a true
/// <c>TemplateGroupDiff.IsDirty(group, baseline, current)</c> drives <see cref="ExportRailDot.Changed"/>; otherwise the
/// Legal cell with a premium artifact shows <see cref="ExportRailDot.Premium"/>; the Scope section NEVER shows a
/// dot.</para>
/// </summary>
public static class ExportRailState
{
    /// <summary>Resolve the <see cref="ExportRailDot"/> for a rail cell given (a) the user's CURRENT in-memory template,
    /// (b) the baseline (the loaded preset baseline), and (c) whether the live editor has unsaved edits. Pure function
    /// — no state.</summary>
    /// <param name="cell">The rail cell whose dot is being computed (one of the eight).</param>
    /// <param name="current">The user's current in-memory template. Null for the built-in default path (no explicit
    /// template loaded) — no cell shows a dot; non-null otherwise.</param>
    /// <param name="baseline">The baseline template (loaded preset baseline or pre-keystroke snapshot).</param>
    /// <param name="isDirty">Whether the template has unsaved edits in the live editor (drives the Template cell's
    /// <see cref="ExportRailDot.Unsaved"/> dot).</param>
    /// <returns>One of <see cref="ExportRailDot.None"/> / <see cref="ExportRailDot.Unsaved"/> /
    /// <see cref="ExportRailDot.Changed"/> / <see cref="ExportRailDot.Premium"/>.</returns>
    public static ExportRailDot DotFor(
        ExportRailCell cell,
        ExportTemplate? current,
        ExportTemplate? baseline,
        bool isDirty)
    {
        // No template loaded (built-in default path) — no section shows a dot.
        if (current is null)
            return ExportRailDot.None;

        // The Template cell is checked before the group lookup because it has no InspectorGroup.
        // Its dot depends only on isDirty and never compares baseline with current.
        if (cell == ExportRailCell.Template)
            return isDirty ? ExportRailDot.Unsaved : ExportRailDot.None;

        // The Scope structural cell has no chevron group and never shows a dot.
        if (ExportRailCells.For(cell).Group is not { } canonicalGroup)
            return ExportRailDot.None;

        // (a) Per-chevron diff — `IsDirty` returns true on a per-group diff between baseline + current.
        if (TemplateGroupDiff.IsDirty(canonicalGroup, baseline, current))
            return ExportRailDot.Changed;

        // (b) Legal cell + premium artifact → Premium.
        if (cell == ExportRailCell.Legal && HasPremiumArtifact(current))
            return ExportRailDot.Premium;

        // Every chevron cell other than Legal ends here when its group matches the baseline. Legal
        // also ends here when no premium flag is set.
        return ExportRailDot.None;
    }

    /// <summary>The dot's CSS class. The chevron-toggle / rail-tab renders this as a leading dot on the button per the
    /// mockup's small inline dot. <see cref="ExportRailDot.None"/> returns <see cref="string.Empty"/> so a
    /// <c>&lt;span class="@ExportRailState.ClassFor(...)"&gt;</c> renders no class on the no-dot state.</summary>
    public static string ClassFor(ExportRailDot dot) => dot switch
    {
        ExportRailDot.Unsaved => "export-rail-status--unsaved",
        ExportRailDot.Changed => "export-rail-status--changed",
        ExportRailDot.Premium => "export-rail-status--premium",
        _ => string.Empty
    };

    /// <summary>Per-dot aria-label / tooltip (Unsaved / Changed / Premium; empty for no dot).</summary>
    public static string LabelFor(ExportRailDot dot) => dot switch
    {
        ExportRailDot.Unsaved => "Unsaved changes",
        ExportRailDot.Changed => "Changed",
        ExportRailDot.Premium => "Includes paid artifacts",
        _ => string.Empty
    };

    /// <summary>
    /// Changed is tested before this in DotFor, so a changed Legal group shows Changed even when a
    /// premium artifact is present. Premium appears only when the Legal group matches the baseline.
    /// </summary>
    private static bool HasPremiumArtifact(ExportTemplate t) =>
        t.BatesNumbering ||
        t.OutputFormatPdfA ||
        t.IncludeAffidavitCoverPage ||
        t.IncludeMetadataCsv ||
        t.IncludeFullResAttachments ||
        t.ManifestMode != ManifestMode.None;
}
