using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// View-owned catalogue of devices seen since load. It holds the client's
/// cached roster plus the per-UDID live state that the fan-out overlays
/// maintain.
///
/// <list type="bullet">
/// <item><description>The cached roster is written by <see cref="Replace"/>.</description></item>
/// <item><description><see cref="DeviceStateChange"/> overrides a device's live
/// device state the moment the transition arrives.
/// <see cref="ApplyStateChange"/> applies that overlay, so a read never waits
/// for the next poll to surface the transition.</description></item>
/// <item><description>Backup/extraction progress arrives as hub frames. The
/// client caches it per UDID (<see cref="RecordProgress"/> /
/// <see cref="ProgressFor"/>). <see cref="HasLiveProgress"/> tells whether any
/// progress has been cached.</description></item>
/// </list>
/// </summary>
internal sealed class DeviceRoster
{
    /// <summary>
    /// The roster filter level the filter control selects. It is the
    /// operator's pick, carried as view-owned state.
    /// </summary>
    internal DeviceFilter Filter { get; set; } = DeviceFilter.All;

    /// <summary>The roster filter levels.</summary>
    internal enum DeviceFilter
    {
        /// <summary>Every cached device regardless of connectivity; the default.</summary>
        All = 0,

        /// <summary>Devices with a usable connection only.</summary>
        Connected = 1,

        /// <summary>Devices without a usable connection.</summary>
        Disconnected = 2,
    }

    /// <summary>
    /// Swapped as a whole reference and never mutated in place, so a list handed out by All keeps
    /// its contents after a later update.
    /// </summary>
    private IReadOnlyList<DeviceInfo> _devices = Array.Empty<DeviceInfo>();

    /// <summary>
    /// Every cached device in roster order, unfiltered. The read accessors
    /// derive over this list. It is read-only by design: mutation routes only
    /// through <see cref="Replace"/> and <see cref="ApplyStateChange"/>.
    /// </summary>
    internal IReadOnlyList<DeviceInfo> All => _devices;

    /// <summary>
    /// Seeds the roster from a fresh response. The roster <b>replaces</b> its
    /// cached devices rather than merging them, so a device the server stopped
    /// listing is removed. A <see langword="null"/> list clears the roster.
    /// </summary>
    internal void Replace(IReadOnlyList<DeviceInfo> devices) =>
        _devices = devices ?? Array.Empty<DeviceInfo>();

    /// <summary>
    /// Whether the server's active transport accepts WiFi-mode backup. The
    /// value is cached from the device list response. It feeds the
    /// transport-blocking check of <see cref="IsUsableConnection"/>.
    /// </summary>
    internal bool NetworkBackupEnabled { get; set; }

    /// <summary>
    /// Whether a device's roster row admits a backup start. A device counts
    /// as a usable connection when it is connected and its transport does not
    /// block backup. The Backup button, the device row and the section split
    /// all classify through this one accessor.
    /// </summary>
    internal bool IsUsableConnection(DeviceInfo device) =>
        device.IsConnected && !Components.Device.DeviceCardPresentation.IsBackupBlockedByTransport(
            device,
            NetworkBackupEnabled);

    /// <summary>
    /// <see cref="All"/> narrowed by the current <see cref="Filter"/>. Under
    /// <see cref="DeviceFilter.All"/> it is <see cref="All"/> itself. Under
    /// <see cref="DeviceFilter.Connected"/> it holds the usable connections.
    /// Under <see cref="DeviceFilter.Disconnected"/> it holds the devices that
    /// are not a usable connection. Roster order is preserved.
    /// </summary>
    internal IReadOnlyList<DeviceInfo> Visible => Filter switch
    {
        DeviceFilter.Connected => _devices.Where(IsUsableConnection).ToList(),
        DeviceFilter.Disconnected => _devices.Where(d => !IsUsableConnection(d)).ToList(),
        _ => _devices,
    };

    /// <summary>
    /// The usable connections among the filtered view. This is the Connected
    /// section's count and row source.
    /// </summary>
    internal IReadOnlyList<DeviceInfo> ConnectedVisible =>
        Visible.Where(IsUsableConnection).ToList();

    /// <summary>
    /// The non-usable remainder of the filtered view. This is the
    /// Not-connected section's count and row source.
    /// </summary>
    internal IReadOnlyList<DeviceInfo> DisconnectedVisible =>
        Visible.Where(d => !IsUsableConnection(d)).ToList();

    /// <summary>
    /// The roster renders its two sections (Connected/Not-connected) only
    /// when BOTH classes are non-empty. A single non-empty class carries no
    /// section header.
    /// </summary>
    internal bool ShowSections =>
        ConnectedVisible.Count > 0 && DisconnectedVisible.Count > 0;

    // UDID-keyed, so cached state follows the device rather than its list
    // position.
    private readonly Dictionary<string, DeviceProgressView> _progressByUdid = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DeviceReadinessView> _readinessByUdid = new(StringComparer.Ordinal);
    private readonly HashSet<string> _prereqDismissedUdids = new(StringComparer.Ordinal);

    /// <summary>
    /// Caches the latest progress snapshot for a device, replacing whatever
    /// was cached for that UDID.
    /// </summary>
    internal void RecordProgress(DeviceProgressView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The indexer overwrites, so the latest frame always wins whatever its order of arrival.
        // Entries are never removed, even when a device leaves the roster.
        _progressByUdid[view.DeviceUdid] = view;
    }

    /// <summary>
    /// The cached progress snapshot for <paramref name="udid"/>, or
    /// <see langword="null"/> when no progress frame has arrived for it.
    /// </summary>
    internal DeviceProgressView? ProgressFor(string udid) =>
        _progressByUdid.TryGetValue(udid, out var view) ? view : null;

    /// <summary>
    /// Caches the latest projected readiness view for a device, replacing
    /// whatever was cached for that UDID.
    /// </summary>
    internal void RecordReadiness(DeviceReadinessView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        _readinessByUdid[view.DeviceUdid] = view;
    }

    /// <summary>
    /// The cached live readiness view for <paramref name="udid"/>, or
    /// <see langword="null"/> when no overlay has arrived for it.
    /// </summary>
    internal DeviceReadinessView? ReadinessFor(string udid) =>
        _readinessByUdid.TryGetValue(udid, out var view) ? view : null;

    /// <summary>
    /// Records that the operator dismissed a device's disabled-backup
    /// pre-req screen. The dismissal is keyed by UDID, so it holds for that
    /// device for the rest of the session without leaking to other devices.
    /// </summary>
    internal void DismissPrereq(string udid) => _prereqDismissedUdids.Add(udid);

    /// <summary>
    /// Whether the operator already dismissed this device's disabled-backup
    /// pre-req screen in the current session.
    /// </summary>
    internal bool IsPrereqDismissed(string udid) => _prereqDismissedUdids.Contains(udid);

    /// <summary>
    /// <see langword="true"/> once any readiness overlay has arrived.
    /// </summary>
    internal bool HasReadiness => _readinessByUdid.Count > 0;

    /// <summary>
    /// <see langword="true"/> once any progress frame has been cached.
    /// </summary>
    internal bool HasLiveProgress => _progressByUdid.Count > 0;

    /// <summary>
    /// Applies a pushed device state transition to the cached roster entry for
    /// the affected device, overriding its live
    /// <see cref="DeviceInfo.DeviceState"/>. Returns <see langword="true"/>
    /// when a cached device was updated. Unknown UDIDs and no-op transitions
    /// leave the roster untouched.
    /// </summary>
    internal bool ApplyStateChange(DeviceStateChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        for (var i = 0; i < _devices.Count; i++)
        {
            if (!string.Equals(_devices[i].Udid, change.DeviceUdid, StringComparison.Ordinal))
            {
                continue;
            }

            // An unchanged state returns false without copying, so callers can skip a re-render.
            if (_devices[i].DeviceState == change.NewState)
            {
                return false;
            }

            // Copy-on-write: the array is copied before the one entry is replaced, so readers
            // holding the old list never see a partial update.
            var updated = _devices.ToArray();
            updated[i] = updated[i].WithDeviceState(change.NewState);
            _devices = updated;
            return true;
        }

        // A UDID not in the cached roster is dropped, not added. A later Replace that lists the
        // device carries its own state instead.
        return false;
    }
}
