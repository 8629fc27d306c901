using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// Tracks Template Editor changes from the loaded template buffer, using the Core-owned settings hash.
/// </summary>
public sealed class TemplateDirtyTracker
{
    /// <summary>
    /// Kept as its own copy so later edits to the caller's buffer do not change the baseline.
    /// </summary>
    private ExportTemplate? _baseline;
    private string? _baselineSignature;

    public bool IsDirty { get; private set; }

    /// <summary>
    /// Tracking starts with a non-null Capture and ends with Reset.
    /// </summary>
    public bool IsTracking => _baseline is not null;

    /// <summary>Sets the baseline (the last-saved snapshot) and clears dirty.</summary>
    public void Capture(ExportTemplate? template)
    {
        if (template is null)
        {
            // Capturing null drops the baseline, so later evaluations report not dirty.
            Reset();
            return;
        }

        _baseline = template.ShallowCopy();
        _baselineSignature = Signature(template);
        IsDirty = false;
    }

    /// <summary>
    /// Recomputes dirty state against the baseline. Returns the new dirty flag.
    /// </summary>
    public bool Evaluate(ExportTemplate? template)
    {
        // With no baseline, or a null template, the result is always false.
        IsDirty = _baselineSignature is not null && template is not null &&
                  !string.Equals(Signature(template), _baselineSignature, StringComparison.Ordinal);
        return IsDirty;
    }

    /// <summary>A detached copy of the baseline for the caller to use as the new editing buffer.</summary>
    public ExportTemplate? RestoreBaseline() => _baseline?.ShallowCopy();

    /// <summary>The saved baseline snapshot (null before a load).</summary>
    public ExportTemplate? BaselineForComparison => _baseline;

    public void Reset()
    {
        _baseline = null;
        _baselineSignature = null;
        IsDirty = false;
    }

    /// <summary>Cheap structural signature covering the name/description plus the Core-owned settings hash.</summary>
    private static string Signature(ExportTemplate template)
    {
        var name = template.Name ?? string.Empty;
        var description = template.Description ?? string.Empty;
        // Length prefixes keep the fields apart: name "a|b" with description "" and name "a" with
        // description "b" give different signatures. A null and an empty name sign the same.
        return $"{template.GetSettingsHash()}|{name.Length}:{name}|{description.Length}:{description}";
    }
}
