using ExportOutputMode = WeltaVio.Core.Models.Enums.ExportOutputMode;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The export surfaces' single range statement: an output-mode label joined to <see cref="DateRangePresets.LabelFor"/>
/// with its leading character lowercased (“Single PDF - last 30 days”). The (Free plan) suffix distinguishes a
/// free-tier clamp from a user-chosen <see cref="DateRangePreset.Last30Days"/>, which resolves to the same <c>from</c>.
/// </summary>
public static class ExportRangeStatement
{
    public static string Format(ExportOutputMode mode, DateRangePreset preset, bool clamped, int windowDays)
    {
        // When clamped, the preset is ignored and the window length is shown, e.g. windowDays 30
        // gives "last 30 days".
        var range = clamped ? ClampedRangeLabel(windowDays) : RangeLabel(preset);
        var freePlanSuffix = clamped ? " (Free plan)" : string.Empty;
        return ExportOutputModeLabels.LabelFor(mode) + " - " + range + freePlanSuffix;
    }

    private static string ClampedRangeLabel(int windowDays) => $"last {windowDays} days";

    private static string RangeLabel(DateRangePreset preset)
    {
        // Strips the ellipsis from "Custom range…" so the statement reads "custom range".
        var label = DateRangePresets.LabelFor(preset).TrimEnd('…');
        // The guard keeps label[0] from throwing on an empty label.
        if (label.Length == 0)
            return label;
        var first = char.ToLowerInvariant(label[0]);
        return first + label[1..];
    }
}
