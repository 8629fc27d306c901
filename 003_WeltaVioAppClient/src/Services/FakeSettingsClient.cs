using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;

// FakeSettingsClient is an in-memory ISettingsClient for tests. It holds a
// settings state holder and an update-status state holder, plus a canned
// bundle and a canned service version, mutates them in place the way a real
// service would, and lets a test force any write (including the
// update-settings / defer-update / redeem / storage-root pushes and the
// check-for-updates fetch) to fail with a chosen SettingsWriteResult, or the
// state-holder fetches to fault outright with a chosen exception.

namespace WeltaVio.App.Client.Services;

internal sealed class FakeSettingsClient : ISettingsClient
{
    public sealed class SettingsSnapshotState
    {
        public bool EnableLinkPreviews { get; set; }
        public string StorageRoot { get; set; }
        public bool StorageRootIsOverridden { get; set; }
        public bool NetworkBackupEnabled { get; set; }
        // The theme, last section and last device, plus the
        // diagnostics/image-scale/toggle mirrors.
        public string WebSessionThemePreference { get; set; }
        public string WebSessionActiveSection { get; set; }
        public string WebSessionSelectedDeviceUdid { get; set; }
        public bool ShowDeviceDiagnostics { get; set; }
        public string WebSessionImageScale { get; set; }
        public bool ShowDateTimeToggle { get; set; } = true;
        public bool ShowTapbacksToggle { get; set; } = true;
        public bool ShowDeletedToggle { get; set; } = true;
        public bool ShowUnknownToggle { get; set; } = true;
        public List<StoragePathEntry> StoragePaths { get; set; } = [];
        public bool ShowDeletedMessages { get; set; }
        public bool ShowNotifications { get; set; } = true;
        public UsbMuxMode UsbMux { get; set; }
    }

    public sealed class UpdateStatusState
    {
        public UpdateChannel Channel { get; set; } = UpdateChannel.Stable;
        public bool UpdateAvailable { get; set; }
        public string AvailableVersion { get; set; }
        public string AvailableDisplayVersion { get; set; }
        public string ReleaseNotesUrl { get; set; }
        public DateTime? LastCheckUtc { get; set; }
        public DateTime? DeferUntilUtc { get; set; }
        // The install-method handoff uri; null by default.
        public string InstallUri { get; set; }
    }

    public SettingsSnapshotState Settings { get; set; } = new();
    public UpdateStatusState UpdateStatus { get; set; } = new();
    public List<DeviceLogLine> LogLines { get; } = [];
    public bool LogTruncated { get; set; }
    public bool LogSucceeds { get; set; } = true;
    public string ServiceVersion { get; set; } = "v0.9.2889.abcd.260903.2057";
    // The next write (settings/defer/redeem/recheck) returns this instead of
    // an honest Ok; null restores the normal honest-echo behavior.
    public SettingsWriteResult WriteFailure { get; set; }
    public List<string> AppliedVersions { get; } = [];
    // The outcome every ApplyUpdateAsync returns, or null for the in-progress
    // outcome (Outcome = InProgress, no error).
    public UpdateApplyResult ApplyOutcome { get; set; }
    // When non-null, awaited after recording the version and before returning
    // ApplyOutcome, so the apply stays "in flight" until the test releases it.
    public Func<Task> ApplyGate { get; set; }
    // The refusal SetStorageRootAsync returns, unless the call confirms a
    // non-empty root and the refusal is exactly the not-empty one.
    public SettingsWriteResult StorageRootRefusal { get; set; }
    public string LastStorageRootRequested { get; private set; }
    public bool LastStorageRootConfirmed { get; private set; }
    // The root SetStorageRootAsync last persisted.
    public string PersistedStorageRoot { get; private set; }

    public SettingsSnapshot LastWrittenSettings { get; private set; }
    // The payload the last Ok settings write persisted: mirrored back into the
    // read holder only when that write is in fact Ok.
    public SettingsSnapshot LastConfirmedSettings { get; private set; }
    public DateTime? LastDeferUntilUtc { get; private set; }
    public string LastRedeemedToken { get; private set; }
    public int CheckForUpdatesCount { get; private set; }
    public int UpdateSettingsCount { get; private set; }
    public int SetStorageRootCount { get; private set; }
    // GetSettingsAsync faults with this exception when non-null instead of
    // returning the normal snapshot.
    public Exception GetSettingsFault { get; set; }
    // GetUpdateStatusAsync faults with this exception when non-null instead of
    // returning the normal snapshot.
    public Exception GetUpdateStatusFault { get; set; }

    public Task<SettingsSnapshot> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // The fault is read once, so a test that swaps GetSettingsFault mid-call still sees a
        // single consistent outcome: the snapshot or the fault, never both.
        var fault = GetSettingsFault;
        // The snapshot hands out the live StoragePaths list rather than a copy, so a caller that
        // mutates it also mutates this holder.
        return fault is null
            ? Task.FromResult(new SettingsSnapshot(
                Settings.EnableLinkPreviews,
                Settings.StorageRoot,
                Settings.NetworkBackupEnabled,
                Settings.WebSessionThemePreference,
                Settings.WebSessionActiveSection,
                Settings.WebSessionSelectedDeviceUdid,
                Settings.ShowDeviceDiagnostics,
                Settings.WebSessionImageScale,
                Settings.ShowDateTimeToggle,
                Settings.ShowTapbacksToggle,
                Settings.ShowDeletedToggle,
                Settings.ShowUnknownToggle,
                Settings.StorageRootIsOverridden,
                Settings.StoragePaths,
                Settings.ShowDeletedMessages,
                Settings.ShowNotifications,
                Settings.UsbMux))
            : Task.FromException<SettingsSnapshot>(fault);
    }

    public Task<SettingsWriteResult> UpdateSettingsAsync(
        SettingsSnapshot settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The payload and count are recorded before the outcome is decided, so a refused write is
        // still observable through LastWrittenSettings and UpdateSettingsCount.
        LastWrittenSettings = settings;
        UpdateSettingsCount++;
        var outcome = WriteOutcome();
        // A refused write must not mutate the holder the views read back -
        // only an Ok write persists, exactly as a real service does - and the
        // payload is recorded as last confirmed only on Ok.
        if (!outcome.Success)
        {
            return Task.FromResult(outcome);
        }

        LastConfirmedSettings = settings;
        // The holder is replaced rather than patched, so a reference a test took to the old
        // Settings object keeps its pre-write values.
        Settings = new SettingsSnapshotState
        {
            EnableLinkPreviews = settings.EnableLinkPreviews,
            StorageRoot = settings.StorageRoot,
            NetworkBackupEnabled = settings.NetworkBackupEnabled,
            WebSessionThemePreference = settings.WebSessionThemePreference,
            WebSessionActiveSection = settings.WebSessionActiveSection,
            WebSessionSelectedDeviceUdid = settings.WebSessionSelectedDeviceUdid,
            ShowDeviceDiagnostics = settings.ShowDeviceDiagnostics,
            WebSessionImageScale = settings.WebSessionImageScale,
            ShowDateTimeToggle = settings.ShowDateTimeToggle,
            ShowTapbacksToggle = settings.ShowTapbacksToggle,
            ShowDeletedToggle = settings.ShowDeletedToggle,
            ShowUnknownToggle = settings.ShowUnknownToggle,
            StorageRootIsOverridden = settings.StorageRootIsOverridden,
            StoragePaths = settings.StoragePaths?.ToList() ?? Settings.StoragePaths,
            ShowDeletedMessages = settings.ShowDeletedMessages,
            ShowNotifications = settings.ShowNotifications,
            UsbMux = settings.UsbMux
        };
        return Task.FromResult(outcome);
    }

    public Task<UpdateStatusSnapshot> GetUpdateStatusAsync(CancellationToken cancellationToken = default)
    {
        var fault = GetUpdateStatusFault;
        // The first argument is always true here, whereas CheckForUpdatesAsync carries the write
        // outcome in that position.
        return fault is null
            ? Task.FromResult(new UpdateStatusSnapshot(
                true,
                UpdateStatus.Channel,
                UpdateStatus.UpdateAvailable,
                UpdateStatus.AvailableVersion,
                UpdateStatus.ReleaseNotesUrl,
                UpdateStatus.LastCheckUtc,
                UpdateStatus.DeferUntilUtc,
                UpdateStatus.InstallUri,
                UpdateStatus.AvailableDisplayVersion))
            : Task.FromException<UpdateStatusSnapshot>(fault);
    }

    public SaveSupportBundleResponse SupportBundle { get; set; }
    // A suspended SaveSupportBundleAsync task, returned (and left pending)
    // when non-null instead of the canned SupportBundle: a view-model test
    // holding it pending observes the in-flight path.
    public Task<SaveSupportBundleResponse> PendingSupportBundle { get; set; }

    public Task<SaveSupportBundleResponse> SaveSupportBundleAsync(CancellationToken cancellationToken = default)
    {
        return PendingSupportBundle ?? Task.FromResult(SupportBundle);
    }

    public Task<string> GetServiceVersionAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(ServiceVersion);
    }

    public Task<UpdateStatusSnapshot> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // The counter rises even when WriteFailure forces a failed check, so a test can count
        // attempts regardless of outcome.
        CheckForUpdatesCount++;
        var outcome = WriteOutcome();
        return Task.FromResult(new UpdateStatusSnapshot(
            outcome.Success,
            UpdateStatus.Channel,
            UpdateStatus.UpdateAvailable,
            UpdateStatus.AvailableVersion,
            UpdateStatus.ReleaseNotesUrl,
            outcome.Success ? UpdateStatus.LastCheckUtc : null,
            null,
            UpdateStatus.InstallUri,
            UpdateStatus.AvailableDisplayVersion));
    }

    public Task<SettingsWriteResult> DeferUpdateAsync(
        DateTime deferUntilUtc,
        CancellationToken cancellationToken = default)
    {
        // The deferral is recorded but never copied into UpdateStatus, so a later
        // GetUpdateStatusAsync still shows the old DeferUntilUtc.
        LastDeferUntilUtc = deferUntilUtc;
        return Task.FromResult(WriteOutcome());
    }

    public async Task<UpdateApplyResult> ApplyUpdateAsync(
        string version,
        CancellationToken cancellationToken = default)
    {
        // The version is recorded before the gate is awaited, so a test can assert what was
        // requested while the apply is still pending.
        AppliedVersions.Add(version);
        if (ApplyGate is not null)
        {
            await ApplyGate().ConfigureAwait(false);
        }

        // With no ApplyOutcome set, every call reports success with an in-progress outcome, no
        // error and no attempt time.
        return ApplyOutcome ?? new UpdateApplyResult(
            Success: true,
            Outcome: Core.IPC.Messages.Requests.ApplyUpdateOutcome.InProgress,
            RefusalCause: null,
            RefusalMessage: null,
            RetryAfterUtc: null);
    }

    public Task<SettingsWriteResult> SetStorageRootAsync(
        string root,
        bool confirmNonEmpty = false,
        CancellationToken cancellationToken = default)
    {
        // Null or blank roots throw before anything is recorded, so none of the Last* values or
        // the counter change for them.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        LastStorageRootRequested = root;
        LastStorageRootConfirmed = confirmNonEmpty;
        SetStorageRootCount++;
        var refusal = StorageRootRefusal;
        // For example, a refusal with ErrorCode STORAGE_ROOT_NOT_EMPTY is returned when
        // confirmNonEmpty is false, but the same call with confirmNonEmpty true persists the root;
        // any other refusal code is returned either way.
        if (refusal is not null
            && (!confirmNonEmpty || refusal.ErrorCode != "STORAGE_ROOT_NOT_EMPTY"))
        {
            return Task.FromResult(refusal);
        }

        // Only PersistedStorageRoot changes: Settings.StorageRoot stays as it was until an
        // UpdateSettingsAsync call replaces it.
        PersistedStorageRoot = root;
        return Task.FromResult(SettingsWriteResult.Ok());
    }

    public Task<SettingsWriteResult> RedeemLicenseAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        // The token is recorded before the outcome, so it is kept even when WriteFailure makes the
        // redeem fail.
        LastRedeemedToken = token;
        return Task.FromResult(WriteOutcome());
    }

    public Task<DeviceLogSnapshot> GetDeviceLogAsync(
        string udid,
        int? maxLines = null,
        CancellationToken cancellationToken = default)
    {
        // The udid and maxLines are ignored; the lines are copied, so later edits to LogLines do
        // not alter a snapshot already returned.
        return Task.FromResult(new DeviceLogSnapshot(
            LogSucceeds,
            LogTruncated,
            [.. LogLines]));
    }

    /// <summary>
    /// WriteFailure is not cleared after use, so every write that goes through this helper keeps
    /// failing until a test sets it back to null.
    /// </summary>
    private SettingsWriteResult WriteOutcome() => WriteFailure ?? SettingsWriteResult.Ok();
}
