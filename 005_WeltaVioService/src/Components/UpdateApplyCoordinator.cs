using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// The service side of the close-to-update handshake. On
/// <see cref="ApplyAsync"/> it consults the gate; if clear it launches the
/// updater via <see cref="IUpdaterLauncher"/> and reports what happened,
/// so the shell can warn the user only when there is real news.
/// </summary>
/// <remarks>
/// Before the updater starts the service requests the registration
/// handshake. A refusal that may succeed later leaves the pending version
/// set and re-arms a retry; an updater exit that will not succeed clears
/// the arming. <c>ApplyLaunchedUtc</c> is stamped after a successful launch.
/// </remarks>
public sealed class UpdateApplyCoordinator
{
    private readonly UpdateQuiescenceGate _gate;

    /// <summary>
    /// The freshest projection the shell handed us. Read through a delegate
    /// so production wires it to <see cref="UpdateNotifier.LastProjection"/>
    /// while tests supply one directly.
    /// </summary>
    private readonly Func<UpdateProjectionSnapshot> _availableUpdate;
    private readonly IUpdaterLauncher _launcher;
    private readonly IUpdaterInstaller _updaterInstaller;
    private readonly IConfigurationManager _configurationManager;
    private readonly RestartRegistrationHandshake _handshake;
    private readonly ILogger<UpdateApplyCoordinator> _logger;

    /// <summary>
    /// Stable cause key the shell branches on when the updater package is
    /// absent or could not be launched. Kept as a named constant so callers
    /// cannot drift onto different spellings of the same condition.
    /// </summary>
    internal const string UpdaterMissingCause = "UpdaterMissing";

    /// <summary>
    /// Production constructor: reads the notifier's latest projection on each apply rather than
    /// once at construction.
    /// </summary>
    public UpdateApplyCoordinator(
        UpdateQuiescenceGate gate,
        UpdateNotifier notifier,
        IUpdaterLauncher launcher,
        IUpdaterInstaller updaterInstaller,
        IConfigurationManager configurationManager,
        RestartRegistrationHandshake handshake,
        ILogger<UpdateApplyCoordinator> logger)
        : this(gate, () => notifier.LastProjection, launcher, updaterInstaller, configurationManager, handshake, logger)
    {
    }

    internal UpdateApplyCoordinator(
        UpdateQuiescenceGate gate,
        Func<UpdateProjectionSnapshot> availableUpdate,
        IUpdaterLauncher launcher,
        IUpdaterInstaller updaterInstaller,
        IConfigurationManager configurationManager,
        RestartRegistrationHandshake handshake,
        ILogger<UpdateApplyCoordinator> logger)
    {
        _gate = gate;
        _availableUpdate = availableUpdate;
        _launcher = launcher;
        _updaterInstaller = updaterInstaller;
        _configurationManager = configurationManager;
        _handshake = handshake;
        _logger = logger;
    }

    /// <remarks>
    /// Returns the first existing updater among the known install locations,
    /// or null when none is present.
    /// </remarks>
    internal static string ResolveUpdaterPath()
    {
        // Candidates walks the install layouts in order.
        return UpdaterInstallSite.Candidates().FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Where the packaged updater lives on disk. Defaults to the install
    /// location; a seam (internal, reachable to the tests via
    /// <c>InternalsVisibleTo</c>) so the apply flow can be exercised without
    /// touching the real installation directory.
    /// </summary>
    internal Func<string> UpdaterPathResolver { get; set; } = ResolveUpdaterPath;

    /// <summary>
    /// Handle an <c>ApplyUpdate</c> request. <paramref name="requestedVersion"/>
    /// is matched against the projection the service was handed, so the
    /// request cannot trick the service into installing a build it was never
    /// offered.
    /// </summary>
    public async Task<ApplyUpdateResponse> ApplyAsync(
        string requestedVersion,
        ServiceConfiguration config,
        CancellationToken cancellationToken)
    {
        // The projection is read on every call, so an apply always checks against the latest
        // offer.
        var projection = _availableUpdate();
        // A blank requested version accepts whatever is on offer; a non-blank one must match it
        // exactly, using ordinal comparison.
        if (projection is null
            || (!string.IsNullOrWhiteSpace(requestedVersion)
                && !string.Equals(projection.Version, requestedVersion, StringComparison.Ordinal)))
        {
            _logger.LogInformation(
                "[UpdateApplyCoordinator] No apply for requested version {Requested} (available={Available})",
                requestedVersion, projection?.Version);
            // Success is true even when there is nothing to apply; Outcome tells the caller what
            // happened.
            return new ApplyUpdateResponse { Success = true, Outcome = ApplyUpdateOutcome.NothingAvailable };
        }

        // Every path refuses with a concrete cause the shell renders verbatim.
        var refusal = _gate.DescribeRefusal();
        // A gate refusal happens before any updater lookup or install, so a busy service never
        // triggers a download.
        if (refusal is not null)
        {
            return await RefuseAndRearmAsync(
                refusal.Cause.ToString(), refusal.Message, projection.Version, config, cancellationToken)
                .ConfigureAwait(false);
        }

        // An updater already on disk is used first; the installer is asked only when none is
        // found, and a null from it means it is not ready yet.
        var updaterPath = UpdaterPathResolver()
                          ?? await _updaterInstaller.EnsureInstalledAsync(cancellationToken).ConfigureAwait(false);
        if (updaterPath is null)
        {
            // A missing updater keeps the version pending and retries in three minutes instead of
            // failing outright.
            return await RefuseAndRearmAsync(
                UpdaterMissingCause,
                "Update paused - WeltaVio is still downloading the files it needs to update itself. It will try again shortly. You don't need to do anything.",
                projection.Version, config, cancellationToken).ConfigureAwait(false);
        }

        // Arm the handshake BEFORE the updater can start, while our
        // registration is still bound.
        await _handshake.RequestRegistrationAsync(projection.Version, cancellationToken)
            .ConfigureAwait(false);

        // The launcher is given only the projection's install URI, never anything taken from the
        // request.
        var result = _launcher.Launch(updaterPath, projection.InstallUri);
        // A failed start reuses UpdaterMissingCause, so the shell handles it the same way as a
        // missing package.
        if (!result.Started)
        {
            return await RefuseAndRearmAsync(
                UpdaterMissingCause, "The updater could not be launched.",
                projection.Version, config, cancellationToken).ConfigureAwait(false);
        }

        // An updater exit that classifies as anything but success refuses:
        // a retryable exit re-arms the loop, any other clears the arming and
        // is not retried.
        if (result.ExitCode is { } exit
            && UpdaterExitPolicy.Classify(exit) != default(UpdaterExitDisposition))
        {
            // Only a known exit code that classifies as something other than the default
            // disposition gets here; the default disposition counts as success.
            var cause = UpdaterExitPolicy.CauseFor(exit);
            return UpdaterExitPolicy.Classify(exit) is UpdaterExitDisposition.Retryable
                ? await RefuseAndRearmAsync(
                    cause, UpdaterExitPolicy.MessageFor(exit),
                    projection.Version, config, cancellationToken).ConfigureAwait(false)
                : await RefuseWithoutRetryAsync(
                    cause, UpdaterExitPolicy.MessageFor(exit), exit,
                    config, cancellationToken).ConfigureAwait(false);
        }

        // Stamp the launch.
        config.Updates.PendingApplyVersion = projection.Version;
        // The launch time is written only after a clean start, and the pending retry is cleared in
        // the same save.
        config.Updates.ApplyLaunchedUtc = DateTime.UtcNow;
        config.Updates.DeferUntilUtc = null;   // clear any pending retry
        await _configurationManager.UpdateConfigurationAsync(config, cancellationToken).ConfigureAwait(false);

        return new ApplyUpdateResponse { Success = true, Outcome = ApplyUpdateOutcome.Launched };
    }

    /// <summary>
    /// Refuse a launch the updater's own exit code says will not succeed:
    /// clear the arming so nothing is left pending, send the shell a reason
    /// it can show, and tell the service log the retry loop was bypassed.
    /// </summary>
    private async Task<ApplyUpdateResponse> RefuseWithoutRetryAsync(
        string cause, string message, int exitCode,
        ServiceConfiguration config, CancellationToken cancellationToken)
    {
        // All three fields are cleared together so no later check sees a half-armed update.
        config.Updates.PendingApplyVersion = null;
        config.Updates.ApplyLaunchedUtc = null;
        config.Updates.DeferUntilUtc = null;
        await _configurationManager.UpdateConfigurationAsync(config, cancellationToken).ConfigureAwait(false);

        _logger.LogError("[UpdateApplyCoordinator] Updater exited {ExitCode} ({Cause}) — not retried",
            exitCode, cause);

        return new ApplyUpdateResponse
        {
            Success = true,
            Outcome = ApplyUpdateOutcome.Refused,
            RefusalCause = cause,
            RefusalMessage = message
        };
    }

    /// <summary>
    /// Refuse the apply <b>and</b> leave the loop armed, so a gate refusal or
    /// a launch that did not stick is re-checked instead of degrading to a
    /// member-retried (or silent) path. Every refusal carries
    /// <see cref="GateRetryInterval"/> as <c>RetryAfterUtc</c> so the shell
    /// can show that it is retrying automatically.
    /// </summary>
    private async Task<ApplyUpdateResponse> RefuseAndRearmAsync(
        string cause, string message, string version,
        ServiceConfiguration config, CancellationToken cancellationToken)
    {
        // Example: a refusal at 10:00 UTC sets RetryAfterUtc and DeferUntilUtc to 10:03 UTC.
        var retryAt = DateTime.UtcNow + GateRetryInterval;
        // The version stays pending so the retry targets the same build.
        config.Updates.PendingApplyVersion = version;
        config.Updates.DeferUntilUtc = retryAt;
        await _configurationManager.UpdateConfigurationAsync(config, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("[UpdateApplyCoordinator] Apply refused ({Cause}) — re-armed for {RetryAt}",
            cause, retryAt);

        return new ApplyUpdateResponse
        {
            Success = true,
            Outcome = ApplyUpdateOutcome.Refused,
            RefusalCause = cause,
            RefusalMessage = message,
            RetryAfterUtc = retryAt
        };
    }

    /// <summary>The re-check cadence after a refused or failed apply.</summary>
    internal static readonly TimeSpan GateRetryInterval = TimeSpan.FromMinutes(3);
}
