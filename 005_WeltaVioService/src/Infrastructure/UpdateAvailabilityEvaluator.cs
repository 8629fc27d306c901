/*
 * Decides from two version strings and an optional deferral time whether an update should be
 * offered. Evaluate treats any unparsable version as up to date. Otherwise it compares the offered
 * version with the installed one, and a newer offer is reported as deferred while the deferral
 * time is still after the supplied clock, or as available.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Evaluates whether a manifest offers a version newer than the installed build. Version-comparison only; no HTTP,
/// no OS calls.
/// </summary>
public sealed class UpdateAvailabilityEvaluator : ComponentBase, IUpdateAvailabilityEvaluator
{
    public UpdateAvailabilityEvaluator(ILogger<UpdateAvailabilityEvaluator> logger)
        : base(logger, "UpdateAvailabilityEvaluator")
    {
    }

    /// <inheritdoc />
    public UpdateManifestResult Evaluate(
        string currentVersion,
        UpdateManifest manifest,
        DateTime? deferUntilUtc,
        DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (!Version.TryParse(currentVersion, out var installed))
        {
            LogWarning("Could not parse installed version '{Version}' — treating as up-to-date",
                currentVersion);
            return new UpdateManifestResult.UpToDate();
        }

        if (!Version.TryParse(manifest.Version, out var offered))
        {
            LogWarning("Could not parse manifest version '{Version}' — treating as up-to-date",
                manifest.Version);
            return new UpdateManifestResult.UpToDate();
        }

        // Version compares component by component, so 1.10.0 is newer than 1.9.0; an equal offer
        // also counts as up to date.
        if (offered <= installed)
        {
            return new UpdateManifestResult.UpToDate();
        }

        // Only a deferral strictly after utcNow holds the update back; a null deferral, or one
        // equal to or before utcNow, falls through to available.
        if (deferUntilUtc is { } deferUntil && deferUntil > utcNow)
        {
            return new UpdateManifestResult.UpdateAvailableButDeferred(manifest, deferUntil);
        }

        return new UpdateManifestResult.UpdateAvailable(manifest);
    }
}
