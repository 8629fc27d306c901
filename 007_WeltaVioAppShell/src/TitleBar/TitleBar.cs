using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using WeltaVio.Core.Utilities;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;
using Serilog;

namespace WeltaVio.App.Shell.TitleBar;

// Window-chrome and device-pill model for the unified WeltaVio window (this one unified title bar
// replaced the per-page chrome bands). The Shell view model
// owns behavior; no chrome logic lives in XAML or code-behind.

/// <summary>A shell device chip never proves more than the service has presented through the mirror.</summary>
public enum ShellChipStatus
{
    ConnectedSynced,
    Syncing,
    Idle,
    Disconnected,
    Error,
}

/// <summary>
/// One chip in the Shell title bar's device group: a paired iOS device projected with just the
/// fields the chip needs to render.
/// </summary>
public readonly record struct ShellDeviceChip(
    string Udid,
    string DeviceName,
    string ModelShort,
    string LastSyncRelative,
    ShellChipStatus Status,
    bool IsActiveContext)
{
    public string StatusLabel => Status switch
    {
        ShellChipStatus.ConnectedSynced => "Synced",
        ShellChipStatus.Syncing => "Syncing",
        ShellChipStatus.Idle => "Idle",
        ShellChipStatus.Disconnected => "Disconnected",
        ShellChipStatus.Error => "Error",
        _ => "Unknown",
    };

    /// <summary>Second-line text: model plus last sync, with the shared truthful wording.</summary>
    public string ModelAndSync => $"{ModelShort} · {LastSyncRelative}";
}

/// <summary>Projects service device observations into deterministic chips for the Shell title bar.</summary>
public static class ShellDeviceChipProjector
{
    /// <summary>Hard cap on visible chips; overflow lives behind the chevron.</summary>
    public const int MaxVisibleChips = 8;
    public const int MinVisibleChips = 1;

    public const double DefaultChipWidth = 132;
    public const double DefaultOverflowBadgeWidth = 42;
    public const double UnconstrainedWidth = double.PositiveInfinity;

    public static int CountThatFit(int totalChips, double availableWidth, double chipWidth = DefaultChipWidth, double overflowBadgeWidth = DefaultOverflowBadgeWidth)
    {
        if (totalChips <= 0)
        {
            return 0;
        }
        // The cap applies before any width math, so a very wide bar still shows at most
        // MaxVisibleChips.
        int max = Math.Min(totalChips, MaxVisibleChips);
        // NaN, infinite, zero or negative widths mean "not measured yet", and the capped count is
        // returned rather than collapsing the bar to nothing.
        if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth) || availableWidth <= 0 || chipWidth <= 0)
        {
            return max;
        }
        // When the whole capped run fits at full width, no badge is needed, so no room is reserved
        // for it. Example: 1056 px / 132 = 8 chips, so all 8 show.
        if ((int)Math.Floor(availableWidth / chipWidth) >= max)
        {
            return max;
        }
        // Reached only when fewer than max chips fit at full width, so one badge width is held
        // back for the overflow chevron. Example: 500 px with 132 px chips and a 42 px badge gives
        // floor(458 / 132) = 3 chips.
        double reserved = availableWidth - overflowBadgeWidth;
        int fits = reserved <= 0 ? 0 : (int)Math.Floor(reserved / chipWidth);
        // At least one chip always stays inline, even when the width cannot hold a chip beside the
        // badge, so the active device never vanishes into the overflow list.
        return Math.Clamp(fits, MinVisibleChips, max);
    }

    /// <summary>
    /// Projects a device set into chips. The active context is the device the SPA last reported
    /// (selection beats first-listed), then a connected device, then the first listed; exactly one
    /// chip is marked active whenever any device is listed.
    /// </summary>
    public static IReadOnlyList<ShellDeviceChip> Project(IReadOnlyList<DeviceInfo> devices, string? selectedUdid = null)
    {
        // An empty or null list yields no chips and therefore no active chip.
        if (devices is null || devices.Count == 0)
        {
            return Array.Empty<ShellDeviceChip>();
        }

        // A selection that names no listed device falls through to the connected-device and
        // first-listed fallbacks instead of leaving no active chip.
        DeviceInfo? active = string.IsNullOrEmpty(selectedUdid)
            ? null
            : devices.FirstOrDefault(d => string.Equals(d.Udid, selectedUdid, StringComparison.Ordinal));
        // With a non-empty list this always yields a device, which is why exactly one chip is
        // marked active.
        active ??= devices.FirstOrDefault(d => d.IsConnected) ?? devices[0];

        var chips = new List<ShellDeviceChip>(devices.Count);
        foreach (DeviceInfo device in devices)
        {
            // Matching by reference rather than by Udid keeps a single active chip even if two
            // entries share the same or an empty Udid.
            chips.Add(ToChip(device, ReferenceEquals(device, active)));
        }

        return chips;
    }

    internal static int VisibleWindowStart(IReadOnlyList<ShellDeviceChip> chips, int visibleCount)
    {
        // Everything fits or nothing is shown, so the window always starts at the first chip.
        if (visibleCount >= chips.Count || visibleCount <= 0)
        {
            return 0;
        }
        int active = -1;
        for (int i = 0; i < chips.Count; i++)
        {
            if (chips[i].IsActiveContext)
            {
                active = i;
                break;
            }
        }
        // An active chip already inside the leading run needs no shift; this branch also covers no
        // active chip being found, since active stays -1.
        if (active < visibleCount)
        {
            return 0;
        }
        // Slides the window just far enough to end on the active chip, and never past the last
        // chip. Example: 10 chips, 3 visible, active at index 6 gives a start of 4, showing
        // indexes 4 to 6.
        return Math.Min(active - visibleCount + 1, chips.Count - visibleCount);
    }

    public static IReadOnlyList<ShellDeviceChip> VisibleChips(
        IReadOnlyList<ShellDeviceChip> chips,
        double availableWidth = UnconstrainedWidth,
        double chipWidth = DefaultChipWidth,
        double overflowBadgeWidth = DefaultOverflowBadgeWidth)
    {
        int visible = CountThatFit(chips.Count, availableWidth, chipWidth, overflowBadgeWidth);
        if (visible >= chips.Count)
        {
            return chips;
        }
        int start = VisibleWindowStart(chips, visible);
        return chips.Skip(start).Take(visible).ToArray();
    }

    public static IReadOnlyList<ShellDeviceChip> OverflowChips(
        IReadOnlyList<ShellDeviceChip> chips,
        double availableWidth = UnconstrainedWidth,
        double chipWidth = DefaultChipWidth,
        double overflowBadgeWidth = DefaultOverflowBadgeWidth)
    {
        int visible = CountThatFit(chips.Count, availableWidth, chipWidth, overflowBadgeWidth);
        // Uses the same fit count as VisibleChips so the two lists always partition the chips.
        if (visible >= chips.Count)
        {
            return Array.Empty<ShellDeviceChip>();
        }
        int start = VisibleWindowStart(chips, visible);
        var overflow = new List<ShellDeviceChip>(chips.Count - visible);
        for (int i = 0; i < chips.Count; i++)
        {
            // Overflow is exactly the complement of the VisibleChips window, so a device appears
            // in one list or the other, never both, and discovery order is kept.
            if (i < start || i >= start + visible)
            {
                overflow.Add(chips[i]);
            }
        }
        return overflow;
    }

    internal static ShellDeviceChip ToChip(DeviceInfo device, bool isActive) =>
        new(
            Udid: device.Udid ?? string.Empty,
            DeviceName: string.IsNullOrWhiteSpace(device.DeviceName) ? "Unknown device" : device.DeviceName!,
            ModelShort: BuildModelShort(device.DeviceModel),
            LastSyncRelative: LastSyncRelative(device.LastBackupDate),
            Status: MapStatus(device),
            IsActiveContext: isActive);

    internal static ShellChipStatus MapStatus(DeviceInfo device)
    {
        // Error is checked before connection, so a device in error shows as Error even when it is
        // disconnected.
        if (device.DeviceState == DeviceState.Error)
        {
            return ShellChipStatus.Error;
        }
        if (!device.IsConnected)
        {
            return ShellChipStatus.Disconnected;
        }
        // Any state not listed in IsInFlight counts as syncing, so a newly added DeviceState value
        // shows as Syncing until it is listed.
        if (IsInFlight(device.DeviceState))
        {
            return ShellChipStatus.Syncing;
        }
        // A connected, settled device with no recorded backup reads Idle rather than Synced, so
        // the chip never claims a sync it has no date for.
        return device.LastBackupDate is null ? ShellChipStatus.Idle : ShellChipStatus.ConnectedSynced;
    }

    private static bool IsInFlight(DeviceState state) => state switch
    {
        DeviceState.Unknown => false,
        DeviceState.Idle => false,
        DeviceState.DataUsedUp => false,
        DeviceState.RestoreRequired => false,
        DeviceState.Error => false,
        _ => true,
    };

    internal static string BuildModelShort(string? deviceModel)
    {
        if (string.IsNullOrWhiteSpace(deviceModel))
        {
            return "iPhone";
        }
        // The specific iPad lines are tested before the bare "iPad" match, because every one of
        // them also contains "iPad".
        if (deviceModel.Contains("iPad Mini", StringComparison.Ordinal))
        {
            return "iPad Mini";
        }
        if (deviceModel.Contains("iPad Pro", StringComparison.Ordinal))
        {
            return "iPad Pro";
        }
        if (deviceModel.Contains("iPad Air", StringComparison.Ordinal))
        {
            return "iPad Air";
        }
        if (deviceModel.Contains("iPad", StringComparison.Ordinal))
        {
            return "iPad";
        }
        if (deviceModel.Contains("iPhone", StringComparison.Ordinal))
        {
            string[] parts = deviceModel.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Keeps the first two words; a one-word model keeps just that word. Plus is then
            // shortened to a trailing "+".
            string baseModel = parts.Length >= 2 ? $"{parts[0]} {parts[1]}" : parts[0];
            if (deviceModel.Contains("Plus", StringComparison.Ordinal))
            {
                baseModel += "+";
            }
            return baseModel;
        }
        // Non-empty here, because whitespace-only input returned earlier, so tokens[0] always
        // exists.
        string[] tokens = deviceModel.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length >= 2 ? $"{tokens[0]} {tokens[1]}" : tokens[0];
    }

    internal static string LastSyncRelative(DateTime? lastBackup)
    {
        if (lastBackup is null)
        {
            return "Never";
        }
        // The stored value is treated as UTC whatever Kind it carries, so a local time is not
        // shifted a second time.
        DateTime utc = DateTime.SpecifyKind(lastBackup.Value, DateTimeKind.Utc);
        TimeSpan elapsed = DateTime.UtcNow - utc;
        // A future timestamp gives a negative elapsed time and also reads "Just now".
        if (elapsed.TotalMinutes < 1)
        {
            return "Just now";
        }
        if (elapsed.TotalMinutes < 60)
        {
            return $"{(int)elapsed.TotalMinutes} min ago";
        }
        if (elapsed.TotalHours < 24)
        {
            return $"{(int)elapsed.TotalHours} hr ago";
        }
        // Whole days are truncated, not rounded. Example: 47 hours reads "1d ago".
        return $"{(int)elapsed.TotalDays}d ago";
    }
}

/// <summary>Actions invoked from the shell's in-body Help menu (Edge Drawer → Help).</summary>
public sealed class ShellHelpMenuActions
{
    private readonly Action<string> _postToApp;
    private readonly Func<string> _version;

    public ShellHelpMenuActions(string version, Action<string>? postToApp = null)
        : this(() => version, postToApp)
    {
        // The delegating constructor has already captured version in a lambda, so this check is
        // what rejects a null string when the object is built rather than on the first read of
        // Version.
        ArgumentNullException.ThrowIfNull(version);
    }

    public ShellHelpMenuActions(Func<string> version, Action<string>? postToApp = null)
    {
        _version = version ?? throw new ArgumentNullException(nameof(version));
        // A missing callback becomes a no-op, so the help actions can be invoked without a host.
        _postToApp = postToApp ?? (static _ => { });
    }

    /// <summary>
    /// Read on every access, so a version confirmed later shows up without rebuilding the menu.
    /// </summary>
    public string Version => _version();

    public string AboutText => $"WeltaVio {Version}";

    public void OpenIntegrityReport() => _postToApp("shell.help.integrityReport");

    public void OpenThumbnailDiagnostics() => _postToApp("shell.help.thumbnailDiagnostics");
}

/// <summary>Synchronous command implementation for the shell title bar.</summary>
internal sealed class ShellRelayCommand : ICommand
{
    private readonly Action _execute;

    internal ShellRelayCommand(Action execute) => _execute = execute;

    event EventHandler? ICommand.CanExecuteChanged
    {
        // CanExecute is always true, so there is never a change to announce; these handlers are
        // deliberately not stored.
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}

/// <summary>Execute command that receives a parameter (e.g., device selection from chip click).</summary>
internal sealed class ShellParameterCommand : ICommand
{
    private readonly Action<object?> _execute;

    internal ShellParameterCommand(Action<object?> execute) => _execute = execute;

    event EventHandler? ICommand.CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Announces the Shell's device selection to the web app once it can hear it. A post that lands on
/// a WebView with no receiver behind it is invisible to the app, and the pill and the content can then show
/// different devices.
/// <para>
/// The announcer remembers the last selection. The receiver becomes live on <see cref="AppReady"/> or when the
/// app reports a selection, and stops being live when the main frame navigates; a selection resolved while it
/// is not live is held and posted on the next <see cref="AppReady"/>.
/// </para>
/// <para>
/// Delivery is also verified: a post returning is not evidence of landing. <see cref="Acknowledge"/>
/// records the selection the app reports as its own, and <see cref="Reconcile"/> re-announces a selection the
/// app has not confirmed. A ConvergenceCheckRequested from the status source drives that check.
/// </para>
/// </summary>
public sealed class ShellSelectionAnnouncer
{
    private readonly Action<string> _post;
    private string? _resolvedUdid;
    private bool _receiverIsLive;

    /// <summary>The selection the app most recently acknowledged reporting.</summary>
    private string? _ackedUdid;

    // Bounds the log, not the recovery: every check that disagrees retries, but a repeating retry says the same
    // thing each time -- so it is logged once per device until the app acknowledges that device again.
    private string? _lastReconcileWarnedUdid;

    // Guards the selection slot and the receiver state across threads.
    private readonly object _gate = new();

    public ShellSelectionAnnouncer(Action<string> post) =>
        _post = post ?? throw new ArgumentNullException(nameof(post));

    /// <summary>
    /// Wires announcements to <paramref name="statusSource"/>'s <c>SelectionResolved</c> seam,
    /// invoking <paramref name="onResolved"/> first, and runs <see cref="Reconcile"/> on each
    /// <c>ConvergenceCheckRequested</c>. Returns the announcer so the caller can drive the rest of the lifecycle.
    /// </summary>
    public static ShellSelectionAnnouncer WireTo(
        IShellDeviceStatusSource statusSource,
        Action<string> post,
        Action<string>? onResolved = null)
    {
        ArgumentNullException.ThrowIfNull(statusSource);

        var announcer = new ShellSelectionAnnouncer(post);
        statusSource.SelectionResolved += udid =>
        {
            onResolved?.Invoke(udid);
            announcer.Resolve(udid);
        };
        // The SPA's pill context is not protocol-sequenced with device-list polling, so each
        // convergence check re-announces a selection the app has not confirmed.
        statusSource.ConvergenceCheckRequested += () => announcer.Reconcile();
        return announcer;
    }

    /// <summary>
    /// Records <paramref name="deviceUdid"/>, posts it at once if the app is live to hear it, and otherwise
    /// holds it until she is.
    /// </summary>
    public void Resolve(string deviceUdid)
    {
        bool announceNow;
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(deviceUdid))
            {
                return;
            }

            // The selection is stored even when it is not posted, so AppReady and Reconcile can
            // deliver it later.
            _resolvedUdid = deviceUdid;
            announceNow = _receiverIsLive;
        }

        // Posting happens outside the lock so the callback cannot run while another thread waits
        // on the gate.
        if (announceNow)
        {
            _post(deviceUdid);
        }
        else
        {
            Log.Warning("[Shell] #2533 Selection {DeviceUdid} held: the SPA receiver is not live, so the pill and the app may disagree until the next poll reconciles them.",
                deviceUdid);
        }
    }

    /// <summary>
    /// Records a <c>Shell.deviceUdid</c> the SPA has just <i>reported</i> in its own state, adopting it as both
    /// the selection and its acknowledgement.
    /// </summary>
    public void AdoptSpaSelection(string deviceUdid)
    {
        if (string.IsNullOrWhiteSpace(deviceUdid))
        {
            return;
        }

        lock (_gate)
        {
            _resolvedUdid = deviceUdid;
            _ackedUdid = deviceUdid;
            // The SPA reporting a selection proves a receiver is listening, and its report counts
            // as its own acknowledgement.
            _receiverIsLive = true;
            // Clearing this re-arms the warning, so the next divergence for the same device is
            // logged once again.
            _lastReconcileWarnedUdid = null;
        }
    }

    /// <summary>
    /// Records <paramref name="deviceUdid"/> as what the app reports, reconciling the two even when the
    /// report changes nothing.
    /// </summary>
    public void Acknowledge(string deviceUdid)
    {
        if (string.IsNullOrWhiteSpace(deviceUdid))
        {
            return;
        }

        lock (_gate)
        {
            // Only the acknowledgement changes here; the held selection stays, so IsConverged
            // compares the two values.
            _ackedUdid = deviceUdid;
            _receiverIsLive = true;
            _lastReconcileWarnedUdid = null;
        }
    }

    /// <summary>True when no selection is held or the app has acknowledged the held one.</summary>
    public bool IsConverged
    {
        get
        {
            lock (_gate)
            {
                return _resolvedUdid is null || string.Equals(_resolvedUdid, _ackedUdid, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Re-announces the selection when the app is live but has not confirmed it. Returns whether a post was made.
    /// </summary>
    public bool Reconcile()
    {
        string udid;
        bool firstForThisDevice;
        lock (_gate)
        {
            // Nothing to force when there is no selection to force, or when she is showing it.
            if (_resolvedUdid is null || string.Equals(_resolvedUdid, _ackedUdid, StringComparison.Ordinal))
            {
                return false;
            }

            // Held, not retried: a delivery that was going to land on no receiver still lands on none.
            if (!_receiverIsLive)
            {
                return false;
            }

            udid = _resolvedUdid;
            // Posting repeats on every disagreeing check; only the warning is limited to the first
            // retry per device.
            firstForThisDevice = !string.Equals(_lastReconcileWarnedUdid, udid, StringComparison.Ordinal);
            _lastReconcileWarnedUdid = udid;
        }

        if (firstForThisDevice)
        {
            Log.Warning("[Shell] #2533 Re-announcing selection {DeviceUdid}: the SPA has not confirmed it, so the pill and the app had diverged. Reconciling (further retries for this device are silent).",
                udid);
        }

        // Posted outside the lock, like Resolve, so the callback never runs under the gate.
        _post(udid);
        return true;
    }

    /// <summary>The app is listening: post the held selection, and anything chosen from here on.</summary>
    public void AppReady()
    {
        string? held;
        lock (_gate)
        {
            // Marked live before reading the held value, so a Resolve that runs after this posts
            // at once rather than being held.
            _receiverIsLive = true;
            held = _resolvedUdid;
        }

        // Posting with nothing held would announce an empty selection, so nothing is sent.
        if (!string.IsNullOrWhiteSpace(held))
        {
            _post(held);
        }
    }

    /// <summary>
    /// The main frame navigated, which replaces the document and with it the listener. The receiver is no longer
    /// live and the previous acknowledgement is cleared; the held selection waits for <see cref="AppReady"/>.
    /// </summary>
    public void NavigationCompleted(bool isSuccess)
    {
        lock (_gate)
        {
            // Applies whether or not navigation succeeded, since isSuccess is not read.
            _receiverIsLive = false;
            // The new document has not confirmed anything yet, so the old acknowledgement is
            // dropped and Reconcile sees a divergence once the app reports.
            _ackedUdid = null;
        }
    }
}

/// <summary>
/// View model for the Shell's unified title bar, device pill, and window-chrome buttons. The status source ([IShellDeviceStatusSource])
/// supplies shell device display, and the [DeviceSelected] event reports the device the operator chose.
/// </summary>
public sealed class ShellTitleBarViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IShellDeviceStatusSource _statusSource;
    private readonly Action<ShellDeviceStatus> _onStatusChanged;
    private readonly SynchronizationContext? _uiContext;
    private ShellDeviceStatus _status;
    private bool _isOverflowDropdownOpen;
    private string _version;
    private bool _serviceVersionConfirmed;
    private bool _disposed;
    private double _availableChipWidth = ShellDeviceChipProjector.UnconstrainedWidth;

    public const string NoDevicePillText = "No device";

    public ShellTitleBarViewModel(
        IShellDeviceStatusSource statusSource,
        string? version = null,
        SynchronizationContext? uiContext = null)
    {
        _statusSource = statusSource ?? throw new ArgumentNullException(nameof(statusSource));
        _uiContext = uiContext;
        _version = version ?? DisplayVersion.Format(typeof(ShellTitleBarViewModel).Assembly);
        // Seeds from the current status so the bar renders before the first StatusChanged arrives.
        _status = statusSource.Current;

        MinimizeCommand = new ShellRelayCommand(() => MinimizeRequested?.Invoke());
        MaximizeRestoreCommand = new ShellRelayCommand(() => MaximizeRestoreRequested?.Invoke());
        CloseCommand = new ShellRelayCommand(() => CloseRequested?.Invoke());
        ToggleOverflowDropdownCommand = new ShellRelayCommand(ToggleOverflowDropdown);
        SelectDeviceCommand = new ShellParameterCommand(OnSelectDevice);

        // The delegate is kept in a field so Dispose unsubscribes the very same instance that was
        // added.
        _onStatusChanged = OnStatusChanged;
        _statusSource.StatusChanged += _onStatusChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Shell tells the host to minimize the window.</summary>
    public event Action? MinimizeRequested;

    /// <summary>Shell tells the host to maximize or restore the window.</summary>
    public event Action? MaximizeRestoreRequested;

    /// <summary>Shell tells the host to close the window.</summary>
    public event Action? CloseRequested;

    /// <summary>Raised when the operator selects a different device (passed as UDID string).</summary>
    public event Action<string>? DeviceSelected;

    /// <summary>
    /// Text for the device pill: the active device name, or "No device" when nothing is selected.
    /// </summary>
    public string DevicePillText =>
        string.IsNullOrWhiteSpace(_status.DeviceName) ? NoDevicePillText : _status.DeviceName!;

    /// <summary>True when a device context is active (name is non-empty).</summary>
    public bool HasActiveDevice => !string.IsNullOrWhiteSpace(_status.DeviceName);

    /// <summary>iTunes Connection taxonomy (Connected, Connecting, or Disconnected).</summary>
    public ShellConnectionStatus Connection => _status.Connection;

    /// <summary>
    /// Connection text by iTunes taxonomy: "Connected", "Connecting…", or "Disconnected".
    /// Rendered alongside the connection-status dot.
    /// </summary>
    public string ConnectionText => Connection switch
    {
        ShellConnectionStatus.Connected => "Connected",
        ShellConnectionStatus.Connecting => "Connecting…",
        _ => "Disconnected",
    };

    /// <summary>All paired devices as title-bar chips, in discovery order.</summary>
    public IReadOnlyList<ShellDeviceChip> Devices => _status.Devices;

    /// <summary>The chip for the active context, or null when nothing is paired.</summary>
    public ShellDeviceChip? ActiveChip => _status.Devices.Cast<ShellDeviceChip?>().FirstOrDefault(c => c!.Value.IsActiveContext);

    public double AvailableChipWidth
    {
        get => _availableChipWidth;
        set
        {
            // Non-positive or non-finite widths are stored as unconstrained, so the projector
            // shows the capped count rather than an empty bar.
            double normalized = value > 0 && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value
                : ShellDeviceChipProjector.UnconstrainedWidth;
            // An unchanged width raises no notifications, so repeated layout passes do not rebuild
            // the chip lists.
            if (_availableChipWidth.Equals(normalized))
            {
                return;
            }
            _availableChipWidth = normalized;
            RaisePropertyChanged(nameof(AvailableChipWidth));
            // Each of these is computed from the width on every read, so all of them must be
            // announced whenever it changes.
            RaisePropertyChanged(nameof(VisibleChips));
            RaisePropertyChanged(nameof(OverflowChips));
            RaisePropertyChanged(nameof(HasOverflow));
            RaisePropertyChanged(nameof(OverflowCount));
        }
    }

    /// <summary>
    /// Paired-device chips to show inline: a run in discovery order that keeps the active chip in view,
    /// hard-capped at <see cref="ShellDeviceChipProjector.MaxVisibleChips"/> and limited by the
    /// available width. The rest live in <see cref="OverflowChips"/> behind the chevron.
    /// </summary>
    public IReadOnlyList<ShellDeviceChip> VisibleChips =>
        ShellDeviceChipProjector.VisibleChips(_status.Devices, _availableChipWidth);

    public IReadOnlyList<ShellDeviceChip> OverflowChips =>
        ShellDeviceChipProjector.OverflowChips(_status.Devices, _availableChipWidth);

    /// <summary>True when the overflow dropdown has items (more devices than fit inline).</summary>
    public bool HasOverflow => OverflowChips.Count > 0;

    /// <summary>Count of devices hidden in the overflow dropdown.</summary>
    public int OverflowCount => OverflowChips.Count;

    /// <summary>Whether the overflow dropdown popover is currently open.</summary>
    public bool IsOverflowDropdownOpen
    {
        get => _isOverflowDropdownOpen;
        set
        {
            if (_isOverflowDropdownOpen != value)
            {
                _isOverflowDropdownOpen = value;
                RaisePropertyChanged(nameof(IsOverflowDropdownOpen));
            }
        }
    }

    /// <summary>Shell version shown in the window-body spoke. Falls back to the Shell assembly version.</summary>
    public string Version => _serviceVersionConfirmed
        ? _version
        : $"{_version} (service unverified)";

    /// <summary>Replaces the version string with the one the service reports and marks it confirmed.</summary>
    public void ConfirmServiceVersion(string serviceVersion)
    {
        if (string.IsNullOrWhiteSpace(serviceVersion))
        {
            return;
        }
        _version = serviceVersion;
        _serviceVersionConfirmed = true;
        RaisePropertyChanged(nameof(Version));
    }

    /// <summary>Shell marshals minimize to the window.</summary>
    public ICommand MinimizeCommand { get; }

    /// <summary>Shell marshals maximize/restore to the window.</summary>
    public ICommand MaximizeRestoreCommand { get; }

    /// <summary>Shell marshals close to the window.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>Toggle the overflow dropdown popover.</summary>
    public ICommand ToggleOverflowDropdownCommand { get; }

    /// <summary>Select a device from the overflow dropdown (passes ShellDeviceChip as parameter).</summary>
    public ICommand SelectDeviceCommand { get; }

    private void OnStatusChanged(ShellDeviceStatus status)
    {
        // With no UI context, or when already on it, the status is applied at once; otherwise the
        // update is posted so bindings change on the UI thread.
        if (_uiContext is null || ReferenceEquals(_uiContext, SynchronizationContext.Current))
        {
            ApplyStatus(status);
            return;
        }

        // Posted asynchronously, so a status can arrive after Dispose and still be applied.
        _uiContext.Post(_ => ApplyStatus(status), null);
    }

    private void ApplyStatus(ShellDeviceStatus status)
    {
        _status = status;
        RaisePropertyChanged(nameof(DevicePillText));
        RaisePropertyChanged(nameof(HasActiveDevice));
        RaisePropertyChanged(nameof(Connection));
        RaisePropertyChanged(nameof(ConnectionText));
        RaisePropertyChanged(nameof(Devices));
        RaisePropertyChanged(nameof(ActiveChip));
        // Every property derived from _status is raised, because none of them is cached.
        RaisePropertyChanged(nameof(VisibleChips));
        RaisePropertyChanged(nameof(OverflowChips));
        RaisePropertyChanged(nameof(HasOverflow));
        RaisePropertyChanged(nameof(OverflowCount));
    }

    private void ToggleOverflowDropdown() => IsOverflowDropdownOpen = !IsOverflowDropdownOpen;

    private void OnSelectDevice(object? parameter)
    {
        if (parameter is not ShellDeviceChip chip)
        {
            return;
        }
        // The dropdown closes on any chip click, even one with an empty Udid that selects nothing.
        IsOverflowDropdownOpen = false;
        if (!string.IsNullOrEmpty(chip.Udid))
        {
            // The status source is told first, then listeners, so handlers of DeviceSelected see
            // the status source already asked to switch.
            SetActiveDeviceUdid(chip.Udid);
            DeviceSelected?.Invoke(chip.Udid);
        }
    }

    /// <summary>Forwards the chosen device to the status source.</summary>
    public void SetActiveDeviceUdid(string deviceUdid) => _statusSource.SelectDevice(deviceUdid);

    private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _statusSource.StatusChanged -= _onStatusChanged;
    }
}

/// <summary>Maps shell chip status to frozen brushes for the title bar and overflow dropdown.</summary>
public sealed class ShellChipStatusBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>Green for connected and synced devices.</summary>
    public static System.Windows.Media.SolidColorBrush SyncedBrush { get; } = Frozen(System.Windows.Media.Color.FromRgb(52, 199, 89));

    /// <summary>Orange for currently-syncing devices.</summary>
    public static System.Windows.Media.SolidColorBrush SyncingBrush { get; } = Frozen(System.Windows.Media.Color.FromRgb(255, 159, 10));

    /// <summary>Blue for connected but idle devices.</summary>
    public static System.Windows.Media.SolidColorBrush IdleBrush { get; } = Frozen(System.Windows.Media.Color.FromRgb(10, 132, 255));

    /// <summary>Gray for disconnected devices.</summary>
    public static System.Windows.Media.SolidColorBrush DisconnectedBrush { get; } = Frozen(System.Windows.Media.Color.FromRgb(142, 142, 147));

    /// <summary>Red for device errors.</summary>
    public static System.Windows.Media.SolidColorBrush ErrorBrush { get; } = Frozen(System.Windows.Media.Color.FromRgb(255, 59, 48));

    public static System.Windows.Media.SolidColorBrush BrushFor(ShellChipStatus status) => status switch
    {
        ShellChipStatus.ConnectedSynced => SyncedBrush,
        ShellChipStatus.Syncing => SyncingBrush,
        ShellChipStatus.Idle => IdleBrush,
        ShellChipStatus.Error => ErrorBrush,
        _ => DisconnectedBrush,
    };

    /// <summary>
    /// Anything that is not a ShellChipStatus is drawn as disconnected rather than throwing.
    /// </summary>
    public object Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        BrushFor(value is ShellChipStatus s ? s : ShellChipStatus.Disconnected);

    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException("ShellChipStatusBrushConverter is one-way.");

    private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Frozen brushes cannot be changed and can be shared across threads and the static
        // properties.
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Marshals bridge commands onto the UI thread before handing them to the post callback.
/// </summary>
public sealed class ShellUiThreadPoster
{
    private readonly Func<bool> _hasUiThreadAccess;
    private readonly Action<Action> _marshal;
    private readonly Action<string> _post;

    public ShellUiThreadPoster(Func<bool> hasUiThreadAccess, Action<Action> marshal, Action<string> post)
    {
        _hasUiThreadAccess = hasUiThreadAccess ?? throw new ArgumentNullException(nameof(hasUiThreadAccess));
        _marshal = marshal ?? throw new ArgumentNullException(nameof(marshal));
        _post = post ?? throw new ArgumentNullException(nameof(post));
    }

    /// <summary>Marshal a bridge command onto the UI thread if the caller is elsewhere.</summary>
    public void Post(string command)
    {
        // Calls from the UI thread post directly, so the command keeps its order with other
        // UI-thread work; other threads go through the marshal callback.
        if (!_hasUiThreadAccess())
        {
            _marshal(() => _post(command));
            return;
        }
        _post(command);
    }
}
