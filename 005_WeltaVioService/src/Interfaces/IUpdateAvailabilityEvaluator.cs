using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Pure decision from versions and clock: an active deferral, deferUntilUtc later than utcNow,
/// holds back an otherwise available update.
/// </summary>
public interface IUpdateAvailabilityEvaluator
{
    /// <param name="deferUntilUtc">Instant until which the user deferred the update, or null.</param>
    UpdateManifestResult Evaluate(
        string currentVersion,
        UpdateManifest manifest,
        DateTime? deferUntilUtc,
        DateTime utcNow);
}
