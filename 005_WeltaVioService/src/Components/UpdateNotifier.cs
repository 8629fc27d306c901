using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// Background service that polls the update feed and broadcasts
/// <c>UpdateAvailableEvent</c> messages when a newer manifest is
/// available.
/// </summary>
/// <remarks>
/// <para>
/// Each poll iteration:
/// <list type="number">
///   <item>Read <c>UpdateConfiguration.Enabled</c> — if false, skip
///     silently (no network call) for the full interval.</item>
///   <item>Call <see cref="IUpdateFeedClient.FetchAsync"/> with the
///     last-seen ETag (omitted when the caller requested a forced
///     poll).  On 304, reuse the cached manifest.</item>
///   <item>Compare via
///     <see cref="IUpdateAvailabilityEvaluator.Evaluate"/>.</item>
///   <item>On
///     <see cref="WeltaVio.Core.Models.UpdateManifestResult.UpdateAvailable"/>,
///     fire the toast (not on the Store channel, and subject to the
///     cooldown unless the poll was forced), broadcast
///     <see cref="UpdateAvailableEvent"/>, persist the version back to
///     <c>UpdateConfiguration.LastNotifiedVersion</c>, and arm the
///     automatic install.
///   </item>
///   <item>Sleep for <c>PollIntervalHours</c>, backing off after failed
///     cycles. Failures log and skip the iteration; never throw out of
///     <see cref="ExecuteAsync"/>.</item>
/// </list>
/// </para>
/// </remarks>
public sealed class UpdateNotifier : BackgroundService
{
    /// <summary>
    /// Tag prefix the emitter uses for every "update available" toast;
    /// the tag is this prefix plus the advertised version.
    /// </summary>
    internal const string UpdateAvailableTagPrefix = "update-available-";

    /// <summary>
    /// The <c>eventType</c> string passed to
    /// <see cref="INotificationService.CheckCooldown"/>.
    /// </summary>
    internal const string UpdateAvailableEventType = "update-available";

    /// <summary>
    /// Global cooldown scope for the update-available toast — every poll
    /// against the channel manifest lands in the same scope.
    /// </summary>
    internal const string GlobalCooldownScope = "global";

    /// <summary>
    /// Default cooldown window in minutes. The update is already announced
    /// via <see cref="UpdateAvailableEvent"/>; the toast is a redundant
    /// reminder, so one per hour is the contract.
    /// </summary>
    internal const int DefaultCooldownMinutes = 60;

    /// <summary>
    /// First backoff step after a failed poll cycle; each further
    /// consecutive failure doubles it, up to <see cref="BackoffCeiling"/>.
    /// </summary>
    internal static readonly TimeSpan BackoffFloor = TimeSpan.FromMinutes(5);

    private readonly IUpdateFeedClient _feedClient;
    private readonly IChannelDetector _channelDetector;
    private readonly IUpdateAvailabilityEvaluator _evaluator;
    private readonly INotificationService _notificationService;
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly IConfigurationManager _configurationManager;
    private readonly IInstalledVersionProvider _versionProvider;
    // Armed with each announced version; decides when the install may run.
    private readonly UpdateAutoApplyScheduler _autoApply;
    private readonly ITimeProvider _timeProvider;
    private readonly ILogger<UpdateNotifier> _logger;

    /// <summary>
    /// Delay between service start and the first poll.  Gives per-user
    /// startup broadcasts time to settle without the notifier hammering
    /// the network at t=0.  Mutable instance property (with an internal
    /// setter) so integration tests can collapse the gate to zero
    /// without waiting 30 real seconds; production code always uses
    /// the default.
    /// </summary>
    internal TimeSpan StartupDelay { get; set; } = TimeSpan.FromSeconds(StartupDelaySeconds);

    /// <summary>
    /// Optional hook so tests can collapse the cadence without hitting
    /// the wall clock.  Production code always uses
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? DelayOverride { get; set; }

    /// <summary>
    /// Serializes the shared poll cadence — at most one
    /// <see cref="TryPollAsync"/> runs at a time, whether invoked by the
    /// interval loop or an external <see cref="PollNowAsync"/>. Shared
    /// instance state (the backoff counter and the ETag/cached-manifest
    /// pair) must move in lockstep.
    /// </summary>
    private readonly SemaphoreSlim _pollLock = new(1, 1);

    /// <summary>
    /// Consecutive failed cycles, scheduling state only. Nonzero while
    /// the poll is failing; drives the backoff in
    /// <see cref="ResolvePollInterval"/>.
    /// </summary>
    private int _consecutiveFailures;

    /// <summary>Jitter source — realizes the ±20% backoff dither. Access under <see cref="_pollLock"/>.</summary>
    private readonly Random _jitter = new();

    /// <summary>
    /// ETag from the most recent 200 response. Sent as
    /// <c>If-None-Match</c> on every poll that is not forced. Access under
    /// <see cref="_pollLock"/>.
    /// </summary>
    private string? _lastEtag;

    /// <summary>
    /// Cached manifest from the most recent 200 response. Reused on a
    /// 304 so the evaluator always sees a concrete result. Access under
    /// <see cref="_pollLock"/>.
    /// </summary>
    private UpdateManifest? _lastManifest;

    /// <summary>
    /// Projection of the most recent evaluation that found an
    /// update-available result. Null until the first match lands.
    /// Writes happen only inside <see cref="NotifyUpdateAvailableAsync"/>
    /// under the poll lock while reads are lock-free, hence volatile.
    /// </summary>
    private volatile UpdateProjectionSnapshot? _lastProjection;

    /// <summary>
    /// Most recent update projection — version, install URI, release
    /// notes URL, display version — or <c>null</c> when no update has
    /// been found yet.
    /// </summary>
    public UpdateProjectionSnapshot? LastProjection => _lastProjection;

    /// <summary>
    /// Default update manifest URL, pointing at the production
    /// deployment of the manifest.
    /// </summary>
    private const string DefaultManifestUrl = "https://updates.product.example/manifest.json";

    /// <summary>
    /// Default delay between service start and the first poll, in
    /// seconds. Gives per-user startup broadcasts time to settle without
    /// the notifier hammering the network at T=0.
    /// </summary>
    private const int StartupDelaySeconds = 30;

    /// <summary>
    /// Largest doubling exponent applied to <see cref="BackoffFloor"/>.
    /// </summary>
    private const int MaxBackoffExponent = 30;

    /// <summary>
    /// Ceiling on the backoff delay while consecutive failures accumulate;
    /// a shorter configured interval caps it further.
    /// </summary>
    internal static readonly TimeSpan BackoffCeiling = TimeSpan.FromHours(4);

    /// <summary>
    /// Multiplicative jitter half-width for the backoff delay: realized
    /// jitter is 0.8x–1.2x.
    /// </summary>
    internal const double BackoffJitterFraction = 0.2;

    public UpdateNotifier(
        IUpdateFeedClient feedClient,
        IChannelDetector channelDetector,
        IUpdateAvailabilityEvaluator evaluator,
        INotificationService notificationService,
        IStatusBroadcaster statusBroadcaster,
        IConfigurationManager configurationManager,
        IInstalledVersionProvider versionProvider,
        UpdateAutoApplyScheduler autoApply,
        ITimeProvider timeProvider,
        ILogger<UpdateNotifier> logger)
    {
        _feedClient = feedClient ?? throw new ArgumentNullException(nameof(feedClient));
        _channelDetector = channelDetector ?? throw new ArgumentNullException(nameof(channelDetector));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _versionProvider = versionProvider ?? throw new ArgumentNullException(nameof(versionProvider));
        _autoApply = autoApply ?? throw new ArgumentNullException(nameof(autoApply));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Run the stale-toast sweep before kicking off the polling
        // cycle so no toast lingers for a version that has since been
        // installed.
        try
        {
            // Errors here are logged and swallowed so a bad config read never blocks the hosted
            // service from starting. Cancellation is swallowed too.
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken)
                .ConfigureAwait(false);
            var update = config.Updates;
            var lastNotified = update.LastNotifiedVersion;
            if (!string.IsNullOrWhiteSpace(lastNotified))
            {
                var installed = _versionProvider.GetInstalledVersion();
                // An installed or notified version that fails System.Version parsing leaves the
                // toast in place rather than guessing. For example, installed 2.1.0 and notified
                // 2.0.5 dismisses the tag "update-available-2.0.5".
                if (System.Version.TryParse(installed, out var installedVersion) &&
                    System.Version.TryParse(lastNotified, out var notifiedVersion) &&
                    installedVersion >= notifiedVersion)
                {
                    _notificationService.DismissNotification(
                        UpdateAvailableTagPrefix + lastNotified);
                    _logger.LogInformation(
                        "[UpdateNotifier] Dismissed stale update toast (installed={Installed} >= lastNotified={Notified})",
                        installed, lastNotified);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[UpdateNotifier] Could not dismiss stale update toast on startup");
        }

        // Called last so the sweep finishes before ExecuteAsync starts polling and might post a
        // new toast.
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var startupDelay = StartupDelay;
        _logger.LogInformation(
            "[UpdateNotifier] Starting update notifier (startup delay: {Startup}s)",
            (int)startupDelay.TotalSeconds);

        try
        {
            // Cancellation during the startup delay ends the service before any poll, with no
            // network call.
            await DelayAsync(startupDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Each pass re-reads the configuration, so changes to Enabled or PollIntervalHours take
        // effect from the next cycle without a restart.
        while (!stoppingToken.IsCancellationRequested)
        {
            UpdateConfiguration? updates = null;
            TimeSpan interval;
            try
            {
                var config = await _configurationManager.GetConfigurationAsync(stoppingToken)
                    .ConfigureAwait(false);
                updates = config.Updates;

                if (!updates.Enabled)
                {
                    _logger.LogDebug(
                        "[UpdateNotifier] Update poll disabled by configuration — skipping iteration");
                }
                else
                {
                    // A failed cycle counts toward the backoff, a completed
                    // one resets it, and a skipped one (another poll already
                    // in flight) leaves it unchanged.
                    var (result, ran) = await TryPollAsync(force: false, stoppingToken)
                        .ConfigureAwait(false);
                    // Only the schedule loop writes this count. It is read and written outside the
                    // poll lock, which holds because ExecuteAsync runs these steps one after
                    // another.
                    _consecutiveFailures = CountFailure(result, ran, _consecutiveFailures);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation from shutdown ends the loop. A cancellation from anywhere else
                // falls through to the general handler and counts as a failed cycle.
                throw;
            }
            catch (Exception ex)
            {
                // An exception escaping the cycle counts as a failure like an Error result, so the
                // next wait backs off instead of retrying at the full interval.
                _consecutiveFailures++;
                _logger.LogWarning(ex, "[UpdateNotifier] Update poll iteration failed (continuing)");
            }

            // When the config read threw, updates is still null here and the interval falls back
            // to the default. When polling is disabled, the count stays unchanged and the plain
            // interval is used with whatever backoff is already accumulated.
            interval = ResolvePollIntervalWithProductionJitter(updates, _consecutiveFailures);

            try
            {
                await DelayAsync(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown during the wait exits cleanly without one more poll.
                break;
            }
        }
    }

    /// <summary>
    /// Run one manifest check immediately: fetch the channel manifest, evaluate,
    /// and — subject to the notification-manager cooldown — toast, broadcast
    /// <see cref="UpdateAvailableEvent"/>, persist <c>LastNotifiedVersion</c>,
    /// and arm the automatic install exactly as the interval loop does.
    /// </summary>
    /// <param name="force">
    /// When true, sends no cached ETag so the server always returns a fresh
    /// response, and bypasses the toast cooldown.
    /// </param>
    /// <param name="cancellationToken">Caller-scoped cancellation.</param>
    public async Task<PollResult> PollNowAsync(bool force, CancellationToken cancellationToken)
    {
        var (result, _) = await TryPollAsync(force, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Takes the poll semaphore with a zero timeout and runs one cycle,
    /// or reports no-run when another cycle is already in flight. The
    /// <c>ran</c> flag tells the schedule loop whether its failure count
    /// should advance.
    /// </summary>
    private async Task<(PollResult Result, bool Ran)> TryPollAsync(
        bool force, CancellationToken cancellationToken)
    {
        // A zero timeout means a concurrent caller never queues behind a running poll. It gets an
        // empty result with ran=false, so it neither records a failure nor resets the backoff.
        var acquired = await _pollLock.WaitAsync(0, cancellationToken).ConfigureAwait(false);
        if (!acquired)
        {
            _logger.LogDebug("[UpdateNotifier] PollNowAsync skipped — another poll is already in flight");
            // This empty result has the same shape as an up-to-date result. Callers of
            // PollNowAsync cannot tell a skipped poll apart from an up-to-date one.
            return (new PollResult(AvailableVersion: null, Error: null), false);
        }

        try
        {
            var result = await PollCoreAsync(force, cancellationToken).ConfigureAwait(false);
            return (result, true);
        }
        finally
        {
            _pollLock.Release();
        }
    }

    private async Task<PollResult> PollCoreAsync(bool force, CancellationToken cancellationToken)
    {
        ServiceConfiguration config;
        try
        {
            config = await _configurationManager.GetConfigurationAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UpdateNotifier] Could not read update configuration");
            return new PollResult(AvailableVersion: null, Error: ex.Message);
        }

        var updates = config.Updates;
        var manifestUrl = DefaultManifestUrl;

        // Fetch manifest — with ETag replay unless the caller asked for a
        // forced poll, in which case we drop the cached ETag and take
        // whatever the server sends back.
        var etag = force ? null : _lastEtag;
        UpdateFeedResult feedResult;
        try
        {
            feedResult = await _feedClient.FetchAsync(manifestUrl, etag, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UpdateNotifier] Manifest fetch failed");
            return new PollResult(AvailableVersion: null, Error: ex.Message);
        }

        var deferUntilUtc = updates.DeferUntilUtc;

        // Record the completed check before evaluating it.
        updates.LastCheckUtc = _timeProvider.UtcNow;
        await TryPersistConfigAsync(config, cancellationToken).ConfigureAwait(false);

        // A 304 carries no manifest: fall back to the cached one. On the
        // very first run with nothing cached there is no manifest to
        // evaluate; report nothing found.
        var manifest = feedResult.Manifest ?? _lastManifest;

        if (feedResult.Manifest is not null)
        {
            _lastManifest = feedResult.Manifest;
        }

        if (feedResult.ETag is not null)
        {
            _lastEtag = feedResult.ETag;
        }

        if (manifest is null)
        {
            _logger.LogDebug(
                "[UpdateNotifier] Server returned 304 and no cached manifest available — treating as up-to-date");
            return new PollResult(AvailableVersion: null, Error: null);
        }

        var currentVersion = _versionProvider.GetInstalledVersion();
        // The defer deadline was read from the configuration loaded at the start of this cycle,
        // before LastCheckUtc was persisted.
        var result = _evaluator.Evaluate(currentVersion, manifest, deferUntilUtc, _timeProvider.UtcNow);

        switch (result)
        {
            case UpdateManifestResult.UpToDate:
                _logger.LogDebug("[UpdateNotifier] Up to date (current={Current})", currentVersion);
                return new PollResult(AvailableVersion: null, Error: null);

            case UpdateManifestResult.UpdateAvailableButDeferred deferred:
                // The defer window suppresses the notification, broadcast
                // and persist entirely; LastCheckUtc was already persisted
                // above.
                _logger.LogInformation(
                    "[UpdateNotifier] Update {Version} available but deferred until {Until} — suppressing toast",
                    deferred.Manifest.Version,
                    deferred.DeferredUntilUtc);
                // A deferred result still reports the version. No toast, broadcast,
                // LastNotifiedVersion write or install arm happens for it.
                return new PollResult(AvailableVersion: deferred.Manifest.Version, Error: null);

            case UpdateManifestResult.UpdateAvailable available:
                await NotifyUpdateAvailableAsync(
                    available.Manifest,
                    currentVersion,
                    force,
                    config,
                    cancellationToken).ConfigureAwait(false);
                // This recomputes the same projection NotifyUpdateAvailableAsync just stored, and
                // fills the install details of the returned result from it.
                var projection = UpdateStateProjection.Project(available.Manifest, _channelDetector.Detect());
                return new PollResult(
                    available.Manifest.Version, null, projection.InstallUri,
                    projection.ReleaseNotesUrl, projection.DisplayVersion);

            default:
                _logger.LogWarning(
                    "[UpdateNotifier] Unexpected evaluator result type: {Type}",
                    result.GetType().Name);
                // An unknown result type is reported as up to date, not as an error, so it does
                // not drive the backoff.
                return new PollResult(AvailableVersion: null, Error: null);
        }
    }

    private async Task NotifyUpdateAvailableAsync(
        UpdateManifest manifest,
        string currentVersion,
        bool force,
        ServiceConfiguration config,
        CancellationToken cancellationToken)
    {
        var updates = config.Updates;
        var version = manifest.Version;
        var tag = UpdateAvailableTagPrefix + version;

        // Recompute the updates-panel projection from the channel's own
        // manifest — never from a prior poll result or any cached copy.
        var channel = _channelDetector.Detect();
        var projection = UpdateStateProjection.Project(manifest, channel);
        // Stored before the toast and broadcast are attempted, so LastProjection reflects this
        // version even if those steps fail.
        _lastProjection = projection;

        // The Store channel gets no toast; every other channel does,
        // subject to the cooldown unless the poll was forced.
        var channelToast = channel != UpdateChannel.Store;
        if (channelToast)
        {
            // A forced poll skips CheckCooldown altogether. Whether a forced toast starts or
            // extends the cooldown window depends on the notification service.
            var cooldownOk = force
                || _notificationService.CheckCooldown(
                    UpdateAvailableEventType,
                    GlobalCooldownScope,
                    DefaultCooldownMinutes);

            if (cooldownOk)
            {
                try
                {
                    await _notificationService.SendInfoNotificationAsync(
                        title: "WeltaVio update available",
                        message: $"Version {projection.DisplayVersion} is available to install.",
                        mode: NotificationMode.Windows,
                        tag: tag,
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The notification is informational — a failure here
                    // must not prevent the event broadcast or the config
                    // persist from going through.
                    _logger.LogWarning(ex,
                        "[UpdateNotifier] Failed to send update-available toast (version={Version})", version);
                }
            }
            else
            {
                _logger.LogDebug(
                    "[UpdateNotifier] Update toast suppressed by cooldown (version={Version})",
                    version);
            }
        }
        else
        {
            _logger.LogDebug(
                "[UpdateNotifier] Update toast suppressed on the Store channel (version={Version})",
                version);
        }

        try
        {
            // The broadcast happens on every channel and ignores the cooldown. Only the toast is
            // rate-limited.
            await _statusBroadcaster.BroadcastUpdateAvailableAsync(
                new UpdateAvailableEvent
                {
                    Version = version,
                    DisplayVersion = projection.DisplayVersion,
                    ReleaseNotesUrl = projection.ReleaseNotesUrl,
                    Channel = channel,
                    InstallUri = projection.InstallUri,
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[UpdateNotifier] Failed to broadcast UpdateAvailableEvent (version={Version})", version);
        }

        // Written after the toast and broadcast even if both failed. The startup sweep uses this
        // value to dismiss the toast tagged with it.
        updates.LastNotifiedVersion = version;
        await TryPersistConfigAsync(config, cancellationToken).ConfigureAwait(false);

        // Arm the automatic install for this version; skipped on the Store
        // channel and when updates are disabled in the config.
        if (updates.Enabled && channel != UpdateChannel.Store)
        {
            // The version is armed on every announcing poll, so repeated polls re-arm the same
            // version.
            _autoApply.Arm(version, cancellationToken);
        }

        _logger.LogInformation(
            "[UpdateNotifier] Notified update available: {Current} -> {Available}",
            currentVersion,
            version);
    }

    /// <summary>
    /// Best-effort write-back of <see cref="ServiceConfiguration"/>. A
    /// failed persist logs but never throws — if the update check itself
    /// succeeded we'd rather broadcast the event once than retry and
    /// duplicate it.
    /// </summary>
    private async Task TryPersistConfigAsync(ServiceConfiguration config, CancellationToken cancellationToken)
    {
        try
        {
            await _configurationManager.UpdateConfigurationAsync(config, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UpdateNotifier] Could not persist update configuration");
        }
    }

    /// <summary>
    /// Resolve the poll interval from the current configuration, clamped
    /// to one hour through one week, and - after failed cycles - a
    /// jittered exponential backoff capped by <see cref="BackoffCeiling"/>
    /// and the configured interval. Callers that need a deterministic
    /// value pass a constant <paramref name="jitterFactor"/>.
    /// </summary>
    internal static TimeSpan ResolvePollInterval(
        UpdateConfiguration? updates,
        int consecutiveFailures,
        Func<double> jitterFactor)
    {
        // A null configuration, when the config read failed before this cycle, falls back to the
        // default interval of a fresh UpdateConfiguration. Any value is then clamped to 1 to 168
        // hours, so 0 becomes 1 hour and 500 becomes one week.
        var hours = updates?.PollIntervalHours ?? new UpdateConfiguration().PollIntervalHours;
        if (hours < 1)
        {
            hours = 1;
        }

        if (hours > 168)
        {
            hours = 168;
        }

        var baseInterval = TimeSpan.FromHours(hours);
        // Zero or negative failures mean a healthy cadence, with no backoff and no jitter.
        if (consecutiveFailures <= 0)
        {
            return baseInterval;
        }

        // Backoff never waits longer than a normal cycle would. With a 2-hour interval the cap is
        // 2 hours, not the 4-hour ceiling.
        var cap = baseInterval < BackoffCeiling ? baseInterval : BackoffCeiling;
        var exponent = Math.Min(consecutiveFailures - 1, MaxBackoffExponent);
        // Doubles the floor once per failure after the first: one failure waits 5 minutes, two
        // wait 10, three wait 20, and six or more hit the 4-hour ceiling. The exponent cap of 30
        // keeps the shift and the tick product inside a long.
        var backoff = TimeSpan.FromTicks(BackoffFloor.Ticks * (1L << exponent));
        if (backoff > cap)
        {
            backoff = cap;
        }

        // Jitter is applied after the first clamp and the result is clamped again, because a
        // factor up to 1.2 could push a capped delay past the cap. With an 8-hour interval and the
        // delay already at 4 hours, a factor of 1.15 gives 4.6 hours, which is cut back to 4.
        backoff *= jitterFactor();
        return backoff > cap ? cap : backoff;
    }

    /// <summary>
    /// Delay primitive that routes through <see cref="DelayOverride"/>
    /// when present so tests can skip the 30-second startup gate and the
    /// cadence wait without touching the production path.
    /// </summary>
    private Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return DelayOverride is { } delayOverride
            ? delayOverride(delay, cancellationToken)
            : Task.Delay(delay, cancellationToken);
    }

    /// <summary>
    /// Consecutive-failures count, scheduling state only.
    /// </summary>
    /// <param name="result">The cycle's poll result; an error counts as a failure.</param>
    /// <param name="ran">
    /// False when another cycle held the poll lock; that cycle owns the
    /// count, so this one leaves it alone.
    /// </param>
    /// <param name="consecutiveFailures">The count before this cycle.</param>
    internal static int CountFailure(PollResult result, bool ran, int consecutiveFailures) =>
        !ran
            ? consecutiveFailures
            : result.Error is not null
                ? consecutiveFailures + 1
                : 0;

    /// <summary>
    /// Production resolver: draws the backoff jitter from
    /// <see cref="System.Random.NextDouble"/>.
    /// </summary>
    internal TimeSpan ResolvePollIntervalWithProductionJitter(
        UpdateConfiguration? updates,
        int consecutiveFailures) =>
        ResolvePollInterval(updates, consecutiveFailures, NextJitterFactor);

    /// <summary>
    /// Realized backoff jitter: multiplicative, drawn from
    /// [1 - <see cref="BackoffJitterFraction"/>, 1 + <see cref="BackoffJitterFraction"/>].
    /// </summary>
    private double NextJitterFactor() => 1d + (_jitter.NextDouble() * 2d - 1d) * BackoffJitterFraction;

    /// <summary>
    /// Integration-test seam: consecutive failed cycles so far. Nonzero
    /// while the poll is failing.
    /// </summary>
    internal int ConsecutiveFailures => _consecutiveFailures;

    /// <inheritdoc />
    public override void Dispose()
    {
        // The lock is disposed first. A PollNowAsync still running after disposal would throw when
        // it releases the lock.
        _pollLock.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Result of a single <see cref="UpdateNotifier.PollNowAsync"/> invocation.
/// </summary>
/// <param name="AvailableVersion">
/// Version advertised by the manifest when an update was found, whether
/// announced or deferred. Null when the manifest was up to date, or when
/// the poll could not be run this cycle.
/// </param>
/// <param name="Error">
/// Short description of the failure when <see cref="AvailableVersion"/>
/// is null due to an error rather than a legitimately up-to-date catalog.
/// </param>
/// <param name="InstallUri">
/// Channel install URI of an available update; null when no update was
/// announced.
/// </param>
/// <param name="ReleaseNotesUrl">
/// Release-notes link of an available update; null when no update was
/// announced.
/// </param>
/// <param name="DisplayVersion">
/// Display-friendly version of an available update, the companion to
/// the canonical <paramref name="AvailableVersion"/>; null when no update
/// was announced.
/// </param>
public sealed record PollResult(
    string? AvailableVersion,
    string? Error,
    string? InstallUri = null,
    string? ReleaseNotesUrl = null,
    string? DisplayVersion = null
);
