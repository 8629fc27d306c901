/*
 * Renders the device list by building a Blazor render tree by hand. Around the list it also draws
 * a live-update warning strip, a support banner, a backup prerequisite dialog and two per-device
 * dialogs. Device data lives in a DeviceRoster, taken from the service provider or created
 * locally. Full reloads go through a CoalescingReloader that wraps FetchRosterAsync, while pushed
 * progress, readiness and state events update the roster in place. Initialization attaches event
 * handlers, starts the live-update connection without awaiting it, loads settings and support
 * state, and only then asks for the first reload. Handlers reached from outside the render cycle
 * marshal their re-renders through InvokeAsync, and DisposeAsync detaches the handlers and
 * releases the subscriptions and the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Components.Controls;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Api;
using DemoDevice = WeltaVio.Core.Infrastructure.DemoDevice;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device
{
    /// <summary>
    /// Async only by signature: every release in DisposeAsync is synchronous, and it returns a
    /// completed ValueTask.
    /// </summary>
    public class DeviceGrid : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Static and shared by every instance. The entry order is the segment order given to
        /// SegmentedControl, and each entry pairs a roster filter with its label.
        /// </summary>
        private static readonly IReadOnlyList<SegmentedControl<DeviceRoster.DeviceFilter>.Segment> FilterSegments =
        [
            new(DeviceRoster.DeviceFilter.All, "All"),
            new(DeviceRoster.DeviceFilter.Connected, "Connected"),
            new(DeviceRoster.DeviceFilter.Disconnected, "Disconnected"),
        ];

        // Grid-owned roster, resolved on first use. ServiceProvider is an
        // injected property that isn't populated until after construction,
        // so resolution is deferred until it is needed.
        private DeviceRoster? _resolvedRoster;
        private DeviceRoster _roster
        {
            get
            {
                // The ??= caches the first result, so the lookup runs at most once per instance.
                // When no DeviceRoster is registered, a private one is created and kept for the
                // rest of the component's life.
                return _resolvedRoster
                    ??= (ServiceProvider.GetService(typeof(DeviceRoster)) as DeviceRoster) ?? new DeviceRoster();
            }
        }

        /// <summary>
        /// EnsureTickerState creates this only while NeedsTicker is true. It is disposed when
        /// NeedsTicker turns false or on disposal, and null means no ticker is running.
        /// </summary>
        private Timer? _elapsedTicker;
        /// <summary>
        /// The clock value passed to every card as NowLocal. Only the ticker callback advances it,
        /// so with no ticker running the cards keep the last captured time.
        /// </summary>
        private DateTime _nowLocal = DateTime.Now;
        // Persists across refreshes.
        private EtrDisplayMode _etrDisplayMode;
        /// <summary>
        /// Read once from settings in OnInitializedAsync, and false if that read throws. The value
        /// is then copied to the roster and passed to each card.
        /// </summary>
        private bool _networkBackupEnabled;
        /// <summary>
        /// Assigned in OnInitialized. Blazor runs OnInitialized before the first render, which
        /// matters because _loading dereferences this during rendering.
        /// </summary>
        private CoalescingReloader _reloader = null!;
        /// <summary>
        /// Holds the subscriptions from the last successful connect. A non-null value tells
        /// OnConnectionStateChanged that a reconnect only has to clear the notice, not register
        /// again.
        /// </summary>
        private LiveUpdateSubscriptions? _liveUpdates;
        /// <summary>
        /// Decides whether the warning strip shows and what it says. Record updates it after each
        /// connect attempt, and Clear updates it on reconnection.
        /// </summary>
        private readonly LiveUpdateNotice _notice = new();
        /// <summary>
        /// Stops RetryLiveUpdatesAsync from running twice at once and disables the Retry button
        /// while true.
        /// </summary>
        private bool _liveUpdatesRetrying;
        /// <summary>
        /// Last known support state, handed to AppleSupportBanner. It is written by
        /// RefreshAppleStateAsync and by the availability subscription callback.
        /// </summary>
        private AppleSupportState _appleState;
        /// <summary>
        /// Stops RecheckAsync from running twice at once and disables the Check again button while
        /// true.
        /// </summary>
        private bool _rechecking;
        /// <summary>
        /// Disposed and replaced on each successful live-update connect, so the grid holds at most
        /// one availability subscription at a time.
        /// </summary>
        private IDisposable? _appleSubscription;

        /// <summary>
        /// Sequence numbers are hard-coded and must stay unique and stable for each source
        /// position, because Blazor's diff matches frames by them. Reusing a number inside a loop
        /// body works because SetKey tells the repeated cells apart. The output is the warning
        /// strip, the banner, then one of loading, empty state or cards, followed by three dialog
        /// components that are emitted every time and opened through IsOpen.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device-grid");
            builder.AddAttribute(2, "data-testid", "device-grid");

            // The strip appears only when the notice says so. During a retry its button stays
            // visible but disabled, and its label changes.
            if (_notice.IsVisible)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "device-grid-live-warning");
                builder.AddAttribute(5, "role", "status");
                builder.AddAttribute(6, "data-testid", "device-live-updates-unavailable");
                builder.OpenElement(7, "span");
                builder.AddContent(8, _notice.Text);
                builder.CloseElement();
                builder.AddMarkupContent(9, "\r\n            ");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "device-grid-live-retry");
                builder.AddAttribute(13, "disabled", _liveUpdatesRetrying);
                builder.AddAttribute(14, "data-testid", "device-live-updates-retry");
                builder.AddAttribute(15, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, RetryLiveUpdatesAsync));
                builder.AddContent(16, _liveUpdatesRetrying ? "Retrying…" : "Retry");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Rendered whether the grid is loading, empty or populated.
            builder.OpenComponent<AppleSupportBanner>(17);
            builder.AddComponentParameter(18, nameof(AppleSupportBanner.State), _appleState);
            builder.AddComponentParameter(19, nameof(AppleSupportBanner.Client), Client);
            builder.CloseComponent();

            // Loading takes priority over the empty state, so the empty card appears only after
            // the first fetch has finished, whether it succeeded or failed. For example, with the
            // service unreachable at startup, the grid shows the loading text and then, once the
            // first run completes, the empty card with Check again.
            if (_loading)
            {
                builder.AddMarkupContent(20, "<span class=\"device-grid-loading\">Loading devices…</span>");
            }
            else if (_roster.All.Count == 0)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "device-grid-empty");
                builder.AddMarkupContent(23, "<span class=\"device-grid-empty-glyph\" aria-hidden=\"true\">📱</span>\r\n            ");
                builder.AddMarkupContent(24, "<span class=\"device-grid-empty-heading\">No devices connected yet</span>\r\n            ");
                builder.AddMarkupContent(25, "<span class=\"device-grid-empty-body\">\r\n                Connect your iPhone or iPad with a USB cable, then tap Trust on the device.\r\n            </span>\r\n            ");
                // Calls RecheckAsync, which refreshes support state and then reloads. The button
                // is disabled while a recheck is running.
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "btn btn-primary device-grid-empty-action");
                builder.AddAttribute(29, "data-testid", "device-empty-recheck");
                builder.AddAttribute(30, "disabled", _rechecking);
                builder.AddAttribute(31, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, RecheckAsync));
                builder.AddContent(32, _rechecking ? "Checking…" : "Check again");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The filter control appears only with two or more devices. With one device it is
                // hidden, but _roster.Filter keeps whatever value was last chosen.
                if (_roster.All.Count > 1)
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "device-grid-filter");
                    builder.OpenComponent<SegmentedControl<DeviceRoster.DeviceFilter>>(35);
                    builder.AddComponentParameter(36, "Segments", FilterSegments);
                    builder.AddComponentParameter(37, "Value", _roster.Filter);
                    builder.AddComponentParameter(38, "ValueChanged",
                        EventCallback.Factory.Create<DeviceRoster.DeviceFilter>(this, OnFilterChanged));
                    builder.AddComponentParameter(39, "AriaLabel", "Filter devices by connection");
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                // The roster decides between two headed sections and one flat list. In both
                // branches each cell is keyed by Udid, so Blazor keeps each card tied to its
                // device when the order changes.
                if (ShowSections)
                {
                    builder.AddMarkupContent(40, "<span class=\"device-grid-section-header\">Connected</span>\r\n            ");
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "device-grid-cards");
                    foreach (var device in ConnectedVisible)
                    {
                        builder.OpenElement(43, "div");
                        builder.AddAttribute(44, "class", CellClass(device));
                        // A click makes this device the active one. The lambda captures the
                        // foreach variable, which C# creates fresh for each iteration, so each
                        // cell selects its own device.
                        builder.AddAttribute(45, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(device.Udid)));
                        // SetKey must come right after OpenElement and before any content. The key
                        // ties the cell and its card to the device's Udid rather than to its
                        // position.
                        builder.SetKey(device.Udid);
                        builder.AddContent(46, CardFor(device));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(47, "\r\n            ");
                    builder.AddMarkupContent(48, "<span class=\"device-grid-section-header\">Previously Connected</span>\r\n            ");
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "device-grid-cards");
                    foreach (var device in DisconnectedVisible)
                    {
                        builder.OpenElement(51, "div");
                        builder.AddAttribute(52, "class", CellClass(device));
                        builder.AddAttribute(53, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(device.Udid)));
                        builder.SetKey(device.Udid);
                        builder.AddContent(54, CardFor(device));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "device-grid-cards");
                    foreach (var device in VisibleDevices)
                    {
                        builder.OpenElement(57, "div");
                        builder.AddAttribute(58, "class", CellClass(device));
                        builder.AddAttribute(59, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(device.Udid)));
                        builder.SetKey(device.Udid);
                        builder.AddContent(60, CardFor(device));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n\r\n");

            // Open whenever PrereqDevice yields a device. Acknowledging or cancelling records that
            // Udid as dismissed, so on the next render the next device that qualifies, if any,
            // takes its place.
            builder.OpenComponent<ApplePrereqDialog>(62);
            builder.AddComponentParameter(63, "IsOpen", PrereqDevice is not null);
            builder.AddComponentParameter(64, "DeviceName", PrereqDevice?.DeviceName);
            builder.AddComponentParameter(65, "BackupAlreadyRunning", PrereqBackupRunning);
            builder.AddComponentParameter(66, "OnAcknowledged",
                EventCallback.Factory.Create(this, AcknowledgePrereqAsync));
            builder.AddComponentParameter(67, "OnCancelled",
                EventCallback.Factory.Create(this, DismissPrereqAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(68, "\r\n\r\n");

            // IsOpen follows LogDevice, which looks up _logUdid in the roster again on each
            // render. If that device leaves the roster, IsOpen turns false even though _logUdid
            // stays set.
            builder.OpenComponent<DialogHost>(69);
            builder.AddComponentParameter(70, "IsOpen", LogDevice is not null);
            builder.AddComponentParameter(71, "Title", "Device log");
            builder.AddComponentParameter(72, "TestId", "device-log-dialog");
            builder.AddComponentParameter(73, "ShowCloseButton", true);
            builder.AddComponentParameter(74, "OnClosed", EventCallback.Factory.Create(this, CloseLog));
            // The Body fragment reads LogDevice again when it runs and renders nothing if the
            // device is gone.
            builder.AddAttribute(75, "Body", (RenderFragment)(body =>
            {
                if (LogDevice is { } logDevice)
                {
                    body.OpenComponent<DeviceLog>(76);
                    body.AddComponentParameter(77, "Client", Client);
                    body.AddComponentParameter(78, "DeviceUdid", logDevice.Udid);
                    body.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(79, "\r\n\r\n");

            // Works like the log dialog: it is tied to _backupDetailsUdid through
            // BackupDetailsDevice, and its body renders only while that device is still in the
            // roster.
            builder.OpenComponent<DialogHost>(80);
            builder.AddComponentParameter(81, "IsOpen", BackupDetailsDevice is not null);
            builder.AddComponentParameter(82, "Title", "Backup details");
            builder.AddComponentParameter(83, "TestId", "device-backup-details-dialog");
            builder.AddComponentParameter(84, "ShowCloseButton", true);
            builder.AddComponentParameter(85, "OnClosed", EventCallback.Factory.Create(this, CloseBackupDetails));
            builder.AddAttribute(86, "Body", (RenderFragment)(body =>
            {
                if (BackupDetailsDevice is { } detailsDevice)
                {
                    body.OpenComponent<DeviceStorageSurface>(87);
                    body.AddComponentParameter(88, "Device", detailsDevice);
                    body.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Flips between Captured and Estimated. The EventCallback's receiver is this component, so
        /// the re-render that follows sends the new mode to every card at once.
        /// </summary>
        private void ToggleEtrDisplayMode() =>
            _etrDisplayMode = _etrDisplayMode == EtrDisplayMode.Captured
                ? EtrDisplayMode.Estimated
                : EtrDisplayMode.Captured;

        // The 1 Hz wall-clock re-render runs only while an operation is
        // actually in flight (to drive the elapsed-time display).
        private bool NeedsTicker => _roster.HasReadiness || _roster.HasLiveProgress;

        private DeviceReadinessView? ReadinessFor(string udid) => _roster.ReadinessFor(udid);

        // Show the skeleton until the first fetch settles, success or failure —
        // keying the loading state on the roster being empty spun forever when
        // the service was unreachable.
        private bool _loading => !_reloader.HasCompletedFirstRun;

        // Lookup, not injection: the grid still renders when no diagnostics
        // log is registered.
        private IClientDiagnosticsLog Diagnostics =>
            (ServiceProvider.GetService(typeof(IClientDiagnosticsLog)) as IClientDiagnosticsLog)
            ?? NullClientDiagnosticsLog.Instance;

        /// <summary>
        /// Null when no IAppleAvailabilityClient is registered. RefreshAppleStateAsync and
        /// SubscribeAppleAvailability then return early, leaving _appleState at its default.
        /// </summary>
        private IAppleAvailabilityClient? AppleAvailability =>
            ServiceProvider.GetService(typeof(IAppleAvailabilityClient)) as IAppleAvailabilityClient;

        // Prereq prompt: the first connected backup-usable device without a
        // backup whose prompt hasn't been dismissed in this session.
        private DeviceInfo? PrereqDevice =>
            _roster.All.FirstOrDefault(d => _roster.IsUsableConnection(d)
                    && d.LastBackupDate is null
                    && !DemoDevice.Is(d.Udid)
                    && !_roster.IsPrereqDismissed(d.Udid));

        /// <summary>
        /// True when the prompt's device counts as busy according to
        /// DeviceStatePresentation.IsBusy. Both the dialog and AcknowledgePrereqAsync read it.
        /// </summary>
        private bool PrereqBackupRunning =>
            PrereqDevice is { } d && DeviceStatePresentation.IsBusy(d.DeviceState);

        /// <summary>
        /// Evaluates PrereqDevice again at click time instead of using the device that was
        /// rendered. It does nothing if no device qualifies any more.
        /// </summary>
        private async Task AcknowledgePrereqAsync()
        {
            if (PrereqDevice is not { } device)
            {
                return;
            }

            // The Udid and busy flag must be captured before DismissPrereq. After dismissal this
            // device no longer matches PrereqDevice, so PrereqBackupRunning read later would be
            // false and a redundant backup would start.
            var udid = device.Udid;
            var backupRunning = PrereqBackupRunning;
            // A backup already in flight satisfies the prompt — don't queue a
            // redundant one behind it.
            _roster.DismissPrereq(udid);
            if (backupRunning)
            {
                return;
            }

            try
            {
                // Awaited so that a throw lands in the catch below. The returned value is
                // discarded.
                await Client.StartBackupAsync(new StartBackupRequest { DeviceUdid = udid });
            }
            catch (Exception)
            {
                // A failed start leaves the device as it was; the prompt stays
                // dismissed.
            }
        }

        /// <summary>
        /// Synchronous despite returning Task so it fits the EventCallback. It dismisses only the
        /// device PrereqDevice currently yields.
        /// </summary>
        private Task DismissPrereqAsync()
        {
            if (PrereqDevice is { } device)
            {
                _roster.DismissPrereq(device.Udid);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passed on to the banner, every card and the log dialog. FetchRosterAsync and
        /// AcknowledgePrereqAsync also call it directly.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public IDeviceClient Client { get; set; } = null!;

        /// <summary>
        /// Used for the optional lookups (roster, diagnostics log, availability client, section
        /// navigator), each of which has a fallback or a null path when nothing is registered.
        /// </summary>
        [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
        [Inject] private ISettingsClient Settings { get; set; } = null!;
        [Inject] private IActiveDeviceProvider ActiveDevice { get; set; } = null!;
        [Inject] private IDeviceEventSource Events { get; set; } = null!;

        /// <summary>
        /// Injection seam for the live-update reconnect loop's delay. Null in
        /// production — the connector falls back to <c>Task.Delay</c>; tests
        /// supply an instrumented delay to drive the backoff without real waits.
        /// </summary>
        [Parameter]
        public Func<TimeSpan, CancellationToken, Task>? LiveUpdateDelay { get; set; }

        private IReadOnlyList<DeviceInfo> VisibleDevices => _roster.Visible;
        private IReadOnlyList<DeviceInfo> ConnectedVisible => _roster.ConnectedVisible;
        private IReadOnlyList<DeviceInfo> DisconnectedVisible => _roster.DisconnectedVisible;
        private bool ShowSections => _roster.ShowSections;

        /// <summary>
        /// Marks only the cell whose Udid equals the active Udid. With no active device (null), no
        /// cell gets is-selected.
        /// </summary>
        private string CellClass(DeviceInfo device) =>
            device.Udid == ActiveDevice.CurrentUdid
                ? "device-grid-cell is-selected"
                : "device-grid-cell";

        /// <summary>
        /// Builds a card's <see cref="RenderFragment"/> for the given device.
        /// </summary>
        private RenderFragment CardFor(DeviceInfo device) => builder =>
        {
            // The device's live-progress snapshot is reconciled against the
            // card's current DeviceState before it is handed to the card.
            builder.OpenComponent<DeviceCard>(0);
            // This fragment is rendered as its own region, so its sequence numbers start again at
            // 0 independently of BuildRenderTree's numbers.
            builder.AddComponentParameter(1, nameof(DeviceCard.Client), Client);
            builder.AddComponentParameter(2, nameof(DeviceCard.Device), device);
            builder.AddComponentParameter(3, nameof(DeviceCard.LiveProgress),
                _roster.ProgressFor(device.Udid)?.ReconciledWith(device.DeviceState));
            // A command finishing on any card asks for a roster reload through the reloader.
            builder.AddComponentParameter(4, nameof(DeviceCard.CommandCompleted),
                EventCallback.Factory.Create(this, ReloadDevicesAsync));
            builder.AddComponentParameter(5, nameof(DeviceCard.NetworkBackupEnabled), _networkBackupEnabled);
            builder.AddComponentParameter(6, nameof(DeviceCard.Readiness), ReadinessFor(device.Udid));
            // NowLocal and EtrMode are the same for every card, so one ticker tick or one toggle
            // re-renders all cards with the shared clock and mode.
            builder.AddComponentParameter(7, nameof(DeviceCard.NowLocal), _nowLocal);
            builder.AddComponentParameter(8, nameof(DeviceCard.EtrMode), _etrDisplayMode);
            builder.AddComponentParameter(9, nameof(DeviceCard.EtrModeToggled),
                EventCallback.Factory.Create(this, ToggleEtrDisplayMode));
            builder.AddComponentParameter(10, nameof(DeviceCard.BrowseMessages),
                EventCallback.Factory.Create<string>(this, BrowseMessagesAsync));
            builder.AddComponentParameter(11, nameof(DeviceCard.ViewLog),
                EventCallback.Factory.Create<string>(this, OpenLog));
            builder.AddComponentParameter(12, nameof(DeviceCard.BackupDetails),
                EventCallback.Factory.Create<string>(this, OpenBackupDetails));
            builder.CloseComponent();
        };

        /// <summary>
        /// The dialog is tied to a Udid rather than a DeviceInfo instance, so after Replace it
        /// shows the newest data for that device.
        /// </summary>
        private DeviceInfo? LogDevice => _roster.All.FirstOrDefault(d => d.Udid == _logUdid);
        private string? _logUdid;

        private DeviceInfo? BackupDetailsDevice => _roster.All.FirstOrDefault(d => d.Udid == _backupDetailsUdid);
        private string? _backupDetailsUdid;

        /// <summary>
        /// Only a field assignment. Because the EventCallback's receiver is this component, Blazor
        /// re-renders afterwards and the dialog picks up the new Udid.
        /// </summary>
        private void OpenLog(string udid) => _logUdid = udid;
        private void CloseLog() => _logUdid = null;

        private void OpenBackupDetails(string udid) => _backupDetailsUdid = udid;
        private void CloseBackupDetails() => _backupDetailsUdid = null;

        // "Browse messages ›" on a backup-complete card: scopes Messages to
        // the device and switches there.
        private Task BrowseMessagesAsync(string udid)
        {
            // The active device is set before navigating. With no ISectionNavigator registered,
            // only the selection changes.
            ActiveDevice.SetActiveDevice(udid);
            (ServiceProvider.GetService(typeof(ISectionNavigator)) as ISectionNavigator)?.Navigate(AppSection.Messages);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handlers attached here are detached in DisposeAsync. The reloader must exist before the
        /// first render because _loading reads it.
        /// </summary>
        protected override void OnInitialized()
        {
            ActiveDevice.ActiveDeviceChanged += OnActiveDeviceChanged;
            _reloader = new CoalescingReloader(FetchRosterAsync);
            Events.ConnectionStateChanged += OnConnectionStateChanged;
        }

        /// <summary>
        /// Each (re)connection while the failure notice is showing either
        /// clears the notice (subscriptions already registered) or re-runs
        /// the live-update connection after an outage at startup.
        /// </summary>
        private void OnConnectionStateChanged(bool connected)
        {
            // Ignored on disconnects and whenever no failure notice is showing, so a session whose
            // connect succeeded never reconnects here.
            if (!connected || !_notice.IsVisible)
            {
                return;
            }

            if (_liveUpdates is not null)
            {
                // Subscriptions are already registered (a mid-session blip):
                // the notice is erased — no re-registration.
                _notice.Clear();
                InvokeAsync(StateHasChanged);
                return;
            }

            // No subscriptions yet means every connect so far has failed, so a full connect runs
            // through InvokeAsync. Its task is discarded, and the outcome is handled inside
            // ConnectLiveUpdatesAsync.
            _ = InvokeAsync(() => ConnectLiveUpdatesAsync());
        }

        /// <summary>
        /// Each attempt builds a new LiveUpdateConnector with the optional LiveUpdateDelay. On
        /// success the old subscriptions are swapped out and the availability subscription is
        /// renewed; on failure whatever was held before stays in place. In both cases the notice is
        /// updated, a diagnostic entry is written and the grid re-renders.
        /// </summary>
        private async Task ConnectLiveUpdatesAsync(bool isRetry = false)
        {
            var outcome = await new LiveUpdateConnector(Events, LiveUpdateDelay).ConnectAsync(
                OnRosterChanged,
                OnProgress,
                OnStateChanged,
                OnReadinessChanged,
                CancellationToken.None);

            if (outcome.Succeeded)
            {
                _liveUpdates?.Dispose();
                _liveUpdates = outcome.Subscriptions;
                // The previous availability subscription is released before subscribing again, so
                // two callbacks never both write _appleState.
                _appleSubscription?.Dispose();
                _appleSubscription = null;
                SubscribeAppleAvailability();
            }

            // Recorded for failures and successes alike, with isRetry passed through. For example,
            // a failed user retry is logged at Warning with text that starts "Live-update retry: "
            // followed by outcome.Describe().
            _notice.Record(outcome, isRetry);

            // Every connect attempt leaves a diagnostic trace.
            Diagnostics.Log(
                outcome.Succeeded ? ClientLogLevel.Info : ClientLogLevel.Warning,
                "LiveUpdates",
                $"{(isRetry ? "Live-update retry: " : "Live-update connect: ")}{outcome.Describe()}");

            // Reached from OnInitializedAsync, RetryLiveUpdatesAsync and the InvokeAsync call in
            // OnConnectionStateChanged.
            StateHasChanged();
        }

        /// <summary>
        /// A second click during a retry returns at once. The flag is cleared in finally, so the
        /// button is enabled again even if the connect throws.
        /// </summary>
        private async Task RetryLiveUpdatesAsync()
        {
            if (_liveUpdatesRetrying)
            {
                return;
            }

            _liveUpdatesRetrying = true;
            StateHasChanged();
            try
            {
                // A user retry gets one fresh backoff sequence, not a single
                // probe: the backend usually bounces again right after coming
                // back (stale pooled connections), so give it the schedule.
                await ConnectLiveUpdatesAsync(isRetry: true);
            }
            finally
            {
                _liveUpdatesRetrying = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Raised outside Blazor's event handling, so the re-render that updates the selection
        /// classes is marshalled through InvokeAsync.
        /// </summary>
        private void OnActiveDeviceChanged(object? sender, EventArgs e) => _ = InvokeAsync(StateHasChanged);

        /// <summary>
        /// The order is: start the live-update connect without awaiting, load settings, then
        /// support state, render the banner and warning, and only then run the first roster fetch.
        /// Until that fetch completes, _loading keeps the loading text on screen.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Register subscriptions first and without blocking on the backend:
            // the connection's backoff loop lasts seconds and opens only once
            // the backend is reachable.
            _ = ConnectLiveUpdatesAsync();

            try
            {
                _networkBackupEnabled = (await Settings.GetSettingsAsync(CancellationToken.None)).NetworkBackupEnabled;
            }
            catch (Exception)
            {
                // When settings can't be read, network backup counts as off; this component does
                // not read the setting again.
                _networkBackupEnabled = false;
            }

            // The roster gets the same value the cards receive.
            _roster.NetworkBackupEnabled = _networkBackupEnabled;
            await RefreshAppleStateAsync();
            StateHasChanged();

            await ReloadDevicesAsync();
        }

        /// <summary>
        /// Subscribes the support banner to availability transitions, so a
        /// change shows without waiting for a re-check.
        /// </summary>
        private void SubscribeAppleAvailability()
        {
            if (AppleAvailability is not { } apple)
            {
                return;
            }

            try
            {
                // The callback re-renders through InvokeAsync rather than calling StateHasChanged
                // directly. The returned handle is kept so the next successful connect or disposal
                // can release it.
                _appleSubscription = apple.SubscribeStateChanged(state =>
                {
                    _appleState = state;
                    _ = InvokeAsync(StateHasChanged);
                });
            }
            catch (Exception)
            {
                // Subscription is a convenience; a re-check still refreshes
                // the state.
            }
        }

        /// <summary>
        /// Only changes which roster lists are shown; no fetch is made.
        /// </summary>
        private void OnFilterChanged(DeviceRoster.DeviceFilter filter)
        {
            _roster.Filter = filter;
            StateHasChanged();
        }

        /// <summary>
        /// Support state is refreshed before the reload, so both updates are visible by the time
        /// the button is enabled again.
        /// </summary>
        private async Task RecheckAsync()
        {
            if (_rechecking)
            {
                return;
            }

            _rechecking = true;
            StateHasChanged();
            try
            {
                await RefreshAppleStateAsync();
                await ReloadDevicesAsync();
            }
            finally
            {
                _rechecking = false;
                StateHasChanged();
            }
        }

        // Refreshed at startup and on recheck; an unanswered probe leaves the
        // last known state in place.
        private async Task RefreshAppleStateAsync()
        {
            if (AppleAvailability is not { } apple)
            {
                return;
            }

            try
            {
                // A null answer leaves _appleState unchanged. For example, if the startup probe
                // returns a state and a later recheck returns null, the banner keeps the startup
                // state.
                if (await apple.GetStateAsync(CancellationToken.None) is { } state)
                {
                    _appleState = state;
                }
            }
            catch (Exception)
            {
                // A probe that throws is as unanswered as one returning null.
            }
        }

        /// <summary>
        /// Updates the roster first, then starts or stops the ticker, then re-renders. The render
        /// task is observed so that a fault is logged against this device's Udid.
        /// </summary>
        private void OnProgress(DeviceProgressView view)
        {
            _roster.RecordProgress(view);
            EnsureTickerState();
            ObserveRender(InvokeAsync(StateHasChanged), view.DeviceUdid);
        }

        /// <summary>
        /// Observes a render faulted by a live-update delivery instead of
        /// dropping the task unobserved; the failure is recorded rather than
        /// rendered as an error UI.
        /// </summary>
        private void ObserveRender(Task render, string? deviceUdid = null)
        {
            // A task that already completed needs no continuation. Otherwise the continuation runs
            // only if the render faults, runs on the default scheduler, and logs the innermost
            // exception's message.
            if (render.IsCompletedSuccessfully)
            {
                return;
            }

            _ = render.ContinueWith(
                t => Diagnostics.Log(
                    ClientLogLevel.Warning,
                    "LiveUpdates",
                    $"Device grid re-render failed after a live update: {t.Exception?.GetBaseException().Message}",
                    deviceUdid),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Follows the same steps as OnProgress, except that the render task goes to a discard
        /// rather than through ObserveRender.
        /// </summary>
        private void OnReadinessChanged(DeviceReadinessView view)
        {
            _roster.RecordReadiness(view);
            EnsureTickerState();
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Safe to call repeatedly. It starts a one-second timer only when one is needed and none
        /// exists, and stops it when none is needed. For example, the first progress event starts
        /// it, and the first call after the roster reports neither readiness nor live progress
        /// disposes it.
        /// </summary>
        private void EnsureTickerState()
        {
            if (NeedsTicker && _elapsedTicker is null)
            {
                // The first tick fires after one second and then every second. Each tick advances
                // _nowLocal and re-renders through InvokeAsync.
                _elapsedTicker = new Timer(_ =>
                {
                    _nowLocal = DateTime.Now;
                    _ = InvokeAsync(StateHasChanged);
                }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                return;
            }

            if (!NeedsTicker && _elapsedTicker is not null)
            {
                _elapsedTicker.Dispose();
                _elapsedTicker = null;
            }
        }

        private void OnStateChanged(DeviceStateChange change)
        {
            // Re-render only when the roster actually applied the change.
            if (_roster.ApplyStateChange(change))
            {
                // Marshalled through InvokeAsync because live-update handlers run outside the
                // component's event handling.
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// A roster-changed push triggers a full reload through InvokeAsync.
        /// </summary>
        private void OnRosterChanged() => _ = InvokeAsync(ReloadDevicesAsync);

        /// <summary>
        /// Every reload (initial load, recheck, finished card command, roster push) goes through
        /// the reloader rather than calling FetchRosterAsync directly.
        /// </summary>
        private Task ReloadDevicesAsync() => _reloader.RequestAsync();

        /// <summary>
        /// Reads _roster once, replaces its contents with the list from the server, then selects
        /// the first device if nothing is active yet. If ListDevicesAsync throws, Replace and this
        /// render are skipped and the previous roster stays, with the exception passed back to the
        /// reloader.
        /// </summary>
        private async Task FetchRosterAsync()
        {
            var resolved = _roster;
            var list = await Client.ListDevicesAsync(CancellationToken.None);
            resolved.Replace(list);

            // Auto-selection only fills an empty selection; an active Udid already set is kept
            // even if the new list lacks it. For example, when the first fetch returns two devices
            // and nothing is active, All[0] becomes active.
            if (ActiveDevice.CurrentUdid is null && _roster.All.Count > 0)
            {
                await SelectAsync(_roster.All[0].Udid);
            }

            StateHasChanged();
        }

        private Task SelectAsync(string udid)
        {
            ActiveDevice.SetActiveDevice(udid);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Detaches both event handlers so this instance stops receiving callbacks, then releases
        /// the live-update and availability subscriptions and stops the ticker.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            ActiveDevice.ActiveDeviceChanged -= OnActiveDeviceChanged;
            Events.ConnectionStateChanged -= OnConnectionStateChanged;
            _liveUpdates?.Dispose();
            _appleSubscription?.Dispose();
            _elapsedTicker?.Dispose();
            _elapsedTicker = null;
            return ValueTask.CompletedTask;
        }
    }
}
