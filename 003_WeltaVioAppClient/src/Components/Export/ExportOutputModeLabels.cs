using System.Collections.Generic;
using ExportOutputMode = WeltaVio.Core.Models.Enums.ExportOutputMode;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Shared <see cref="ExportOutputMode"/> → user-facing label projection for every export surface (the picker, the
/// estimator gauge, the recovery choice). Internal: the library type <see cref="ExportOutputMode"/> must not leak into the
/// app's public API.
/// </summary>
internal static class ExportOutputModeLabels
{
    internal static readonly IReadOnlyList<(ExportOutputMode Mode, string Label)> All = new[]
    {
        (ExportOutputMode.SinglePdf, "Single PDF"),
        (ExportOutputMode.BundledZip, "Bundled ZIP"),
        (ExportOutputMode.LooseFolder, "Loose folder"),
    };

    /// <summary>
    /// Linear scan over three entries; an unlisted mode falls back to its enum name, so it never
    /// throws.
    /// </summary>
    internal static string LabelFor(ExportOutputMode mode)
    {
        foreach (var (knownMode, label) in All)
            if (knownMode == mode)
                return label;
        return mode.ToString();
    }
}
