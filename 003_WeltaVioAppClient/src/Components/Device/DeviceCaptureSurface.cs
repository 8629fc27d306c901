/*
 * Gathers the identifiers for the device screens: the grid and cards, backup controls and
 * progress, trust and Wi-Fi sync flows, the integrity report, the storage and diagnostics
 * surfaces, the live-update fallback and Apple support repair. Test ids and zoom targets are kept
 * as separate constants even where their text is equal.
 */
namespace WeltaVio.App.Client.Components.Device;

internal static class DeviceCaptureSurface
{
    internal const string GridTestId = "device-grid";
    internal const string CardTestId = "device-card";
    internal const string BackupControlsTestId = "device-backup-controls";
    internal const string ProgressTestId = "device-backup-progress";
    /// <summary>
    /// This has the same text as ProgressTestId, so both names resolve to one element. Editing only
    /// one of them splits them apart.
    /// </summary>
    internal const string ProgressZoomTarget = "device-backup-progress";
    internal const string TrustFlowTestId = "device-trust-flow";
    internal const string WifiSyncTestId = "device-wifi-sync";
    internal const string LogTestId = "device-log";
    internal const string IntegrityReportTestId = "device-integrity-report";
    /// <summary>
    /// This repeats IntegrityReportTestId's value in the same way, so keep the pair in step.
    /// </summary>
    internal const string IntegrityReportZoomTarget = "device-integrity-report";
    internal const string ChipTestId = "device-chip";
    internal const string PhaseStepRowTestId = "device-phase-step-row";
    internal const string StorageSurfaceTestId = "device-storage-surface";
    internal const string DiagnosticsSurfaceTestId = "device-diagnostics-surface";
    /// <summary>
    /// The storage and diagnostics zoom targets repeat their surface test ids exactly. The headline
    /// and figures targets below carry values that no test id in this class uses.
    /// </summary>
    internal const string StorageSurfaceZoomTarget = "device-storage-surface";
    internal const string DiagnosticsSurfaceZoomTarget = "device-diagnostics-surface";
    internal const string StorageRestingFigureZoomTarget = "device-storage-headline";
    internal const string StorageFiguresZoomTarget = "device-storage-figures";
    internal const string DiagnosticsDomainsZoomTarget = "device-diagnostics-headline";
    internal const string LiveUpdatesUnavailableTestId = "device-live-updates-unavailable";
    internal const string LiveUpdatesRetryTestId = "device-live-updates-retry";
    internal const string PrimaryActionTestId = "device-card-primary-action";
    internal const string SecondaryActionTestId = "device-card-secondary-action";
    /// <summary>
    /// The Apple support identifiers share the "device-apple-support" prefix and cover the
    /// unavailable notice, repair and its outcome, install, driver guidance, and a help toggle with
    /// its panel.
    /// </summary>
    internal const string AppleSupportUnavailableTestId = "device-apple-support-unavailable";
    internal const string AppleSupportRepairTestId = "device-apple-support-repair";
    internal const string AppleSupportRepairOutcomeTestId = "device-apple-support-repair-outcome";
    internal const string AppleSupportInstallTestId = "device-apple-support-install";
    internal const string AppleSupportDriverGuidanceTestId = "device-apple-support-driver-guidance";
    internal const string EmptyRecheckTestId = "device-empty-recheck";
    internal const string AppleSupportHelpToggleTestId = "device-apple-support-help-toggle";
    internal const string AppleSupportHelpTestId = "device-apple-support-help";
    internal const string BackupBlockedReasonTestId = "device-card-backup-blocked-reason";
}
