using System;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Test-id constants the design-review capture harness reads from the
/// <c>settings-tabs</c> render surface. Append-only: any harness entry's
/// <c>screenshot:&lt;name&gt;:settings-tab-&lt;Tab&gt;</c> must match a constant
/// here.
/// </summary>
internal static class SettingsCaptureSurface
{
    /// <summary>Tab toggle for the Appearance panel.</summary>
    internal const string TabAppearanceTestId = "settings-tab-Appearance";

    /// <summary>Tab toggle for the Panes panel.</summary>
    internal const string TabPanesTestId = "settings-tab-Panes";

    /// <summary>Tab toggle for the Storage panel — screenshot target for storage-paths-section-reconciled.</summary>
    internal const string TabStorageTestId = "settings-tab-Storage";

    /// <summary>Tab toggle for the Privacy &amp; Updates panel.</summary>
    internal const string TabPrivacyUpdatesTestId = "settings-tab-PrivacyUpdates";

    /// <summary>Tab toggle for the Advanced panel.</summary>
    internal const string TabAdvancedTestId = "settings-tab-Advanced";

    /// <summary>Failure-state element surfaced when a settings toggle fails.</summary>
    internal const string ToggleFailureTestId = "settings-toggle-failure";

    /// <summary>Notice element surfaced when a setting was changed elsewhere.</summary>
    internal const string ChangedElsewhereNoticeTestId = "settings-changed-elsewhere";

    /// <summary>Container element wrapping the per-path rows in the rendered Storage tab.</summary>
    internal const string StoragePathsTestId = "settings-storage-paths";

    /// <summary>Prefix for the per-path row test id (one row per reconciled storage path).</summary>
    internal const string StoragePathRowTestIdPrefix = "settings-storage-path-";

    /// <summary>Note element describing why any discovered folder wasn't reconciled.</summary>
    internal const string StoragePathsNoteTestId = "settings-storage-paths-note";

    /// <summary>
    /// Builds the per-path test id from a label. Folds dots to dashes, trims
    /// leading dashes and lower-cases the result (".Temp" → "temp").
    /// </summary>
    internal static string StoragePathRowTestId(string label) =>
        StoragePathRowTestIdPrefix + label.Replace('.', '-').TrimStart('-').ToLowerInvariant();
}
