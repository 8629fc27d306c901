/*
 * Serves per-device backup history by reading and writing entries through the repository, and
 * decides when a device is due for a backup. Reads, adds and updates are serialized by a
 * single-slot semaphore and block on the repository's async calls; GetMostRecentSuccessful and
 * BackfillMissingStatsAsync run without it. GetHistoryUnlocked returns entries oldest first, so
 * the last element is the newest, which GetMostRecent, ShouldBackup and the duration readers rely
 * on. ShouldBackup weighs the plain backup interval against a failure backoff that grows with the
 * run of failures at the end of the history.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Manages backup history entries through the backup history repository.
/// Thread-safe for concurrent access.
/// Interface defined in WeltaVio.Core.Interfaces.Orchestration namespace.
/// </summary>
public sealed class BackupHistoryManager : ComponentBase, IBackupHistoryManager
{
    /// <summary>
    /// Passed to AddAsync as well as to every history read, so scheduling decisions see at most the
    /// 100 newest entries.
    /// </summary>
    private const int MaxHistoryEntriesPerDevice = 100;

    private readonly IBackupHistoryRepository _repository;
    private readonly BackupHistoryBackfiller _backfiller;
    /// <summary>
    /// Lets one caller in at a time. It is not reentrant, so a gated method must not call another
    /// gated method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BackupHistoryManager(
        IBackupHistoryRepository repository,
        BackupHistoryBackfiller backfiller,
        ILogger<BackupHistoryManager> logger)
        : base(logger, "Backup History")
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _backfiller = backfiller ?? throw new ArgumentNullException(nameof(backfiller));
    }

    public void AddEntry(BackupHistoryEntry entry)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Device is null) throw new ArgumentException("Device cannot be null", nameof(entry));
        if (string.IsNullOrWhiteSpace(entry.Device.Udid))
            throw new ArgumentException("DeviceUdid cannot be null or empty", nameof(entry));

        _gate.Wait();
        try
        {
            _repository.AddAsync(entry, MaxHistoryEntriesPerDevice).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogException(ex, entry.Device, "Failed to add backup history entry");
            // Unlike the read methods, a failed add is rethrown after logging so the caller knows
            // the entry was not stored.
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public IReadOnlyList<BackupHistoryEntry> GetHistory(Device device)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        _gate.Wait();
        try
        {
            return GetHistoryUnlocked(device.Udid);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to load backup history for device {DeviceUdid}", device);
            // A read failure degrades to an empty history, which ShouldBackup then treats as due
            // for a backup.
            return Array.Empty<BackupHistoryEntry>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public BackupHistoryEntry? GetMostRecent(Device device)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        _gate.Wait();
        try
        {
            var history = GetHistoryUnlocked(device.Udid);
            // The last element is the newest because the unlocked read reverses the repository
            // order.
            return history.Count > 0 ? history[^1] : null;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to load most recent backup");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public BackupHistoryEntry? GetMostRecentSuccessful(Device device)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        try
        {
            return _repository.GetMostRecentSuccessfulAsync(device.Udid).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to load most recent successful backup");
            return null;
        }
    }

    public bool ShouldBackup(Device device, TimeSpan backupInterval, TimeSpan failureRetryInterval)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        // The gate is held only for this fetch. The decision below works on the returned array, so
        // new entries added meanwhile are not seen.
        var history = GetHistory(device);

        if (history.Count == 0)
            return true;

        var mostRecent = history[^1];

        if (!mostRecent.Success)
        {
            // Compute effective backoff based on how many consecutive failures have occurred.
            var effectiveBackoff = GetEffectiveFailureBackoff(history, failureRetryInterval);
            // Elapsed time since the failed attempt's end is measured against the current UTC
            // time.
            var timeSinceFailure = DateTime.UtcNow - mostRecent.EndTime;

            if (timeSinceFailure >= effectiveBackoff)
                return true;

            // Failure backoff not yet elapsed — check whether the regular backup interval has passed
            // since the last successful backup. If so, allow the attempt regardless of failure count,
            // but preserve the escalated backoff for retries after that attempt.
            var lastSuccessful = GetLastSuccessfulUnlocked(history);
            // With a 24-hour interval and a success that ended 30 hours ago, an attempt is allowed
            // even while an escalated backoff still runs. With no successful entry at all, only
            // the backoff can allow it.
            if (lastSuccessful != null && DateTime.UtcNow - lastSuccessful.EndTime >= backupInterval)
                return true;

            return false;
        }

        var timeSinceBackup = DateTime.UtcNow - mostRecent.EndTime;
        return timeSinceBackup >= backupInterval;
    }

    /// <summary>
    /// Returns the most recent successful entry from an ordered history list.
    /// Used when the most recent entry is a failure but a prior success may still exist.
    /// </summary>
    private static BackupHistoryEntry? GetLastSuccessfulUnlocked(IReadOnlyList<BackupHistoryEntry> history)
    {
        // Scans from the newest end, so the first success found is the latest one.
        for (var i = history.Count - 1; i >= 0; i--)
            if (history[i].Success)
                return history[i];
        return null;
    }

    /// <summary>
    /// Computes the effective failure backoff interval by counting consecutive failures at the
    /// tail of the history list and applying the escalation multiplier schedule.
    /// </summary>
    private static TimeSpan GetEffectiveFailureBackoff(IReadOnlyList<BackupHistoryEntry> history, TimeSpan baseInterval)
    {
        var consecutiveFailures = 0;
        // Counts only the unbroken run of failures at the newest end; failures before the last
        // success are not counted.
        for (var i = history.Count - 1; i >= 0 && !history[i].Success; i--)
            consecutiveFailures++;

        var multipliers = WeltaVio.Core.Models.BackupConfiguration.FailureRetryEscalationMultipliers;
        if (multipliers.Length == 0)
            return baseInterval;

        // One failure maps to the first multiplier and longer runs are clamped to the last. With
        // four multipliers, three failures pick index 2 and ten pick index 3.
        var tier = Math.Min(consecutiveFailures - 1, multipliers.Length - 1);
        // With no trailing failures the index would be -1; it is raised to 0 so the first
        // multiplier applies.
        tier = Math.Max(tier, 0);
        return baseInterval * multipliers[tier];
    }

    public void UpdateMostRecent(string udid, Action<BackupHistoryEntry> updater)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        if (updater is null)
            throw new ArgumentNullException(nameof(updater));

        _gate.Wait();
        try
        {
            // The gate is held during the repository call. An updater that calls a gated method of
            // this manager while it runs would block on the semaphore.
            _repository.UpdateMostRecentAsync(udid, updater).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to update most recent backup history entry for {Udid}", udid);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task BackfillMissingStatsAsync(CancellationToken cancellationToken = default)
    {
        // The synchronous backfill runs on a pool thread so the caller can await it. It does not
        // take the gate.
        await Task.Run(() => _backfiller.Backfill(cancellationToken), cancellationToken);
    }

    public double? GetLastSuccessfulPreparingDuration(Device device)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        _gate.Wait();
        try
        {
            var history = GetHistoryUnlocked(device.Udid);

            for (var i = history.Count - 1; i >= 0; i--)
            {
                var entry = history[i];
                // Skips failed attempts and successes with no recorded preparing time, returning
                // the newest value that exists.
                if (entry.Success && entry.PreparingDurationSeconds.HasValue)
                    return entry.PreparingDurationSeconds.Value;
            }
            return null;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to read preparing duration from history");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public double? GetLastSuccessfulTotalDuration(Device device)
    {
        if (device is null) throw new ArgumentNullException(nameof(device));

        _gate.Wait();
        try
        {
            var history = GetHistoryUnlocked(device.Udid);

            for (var i = history.Count - 1; i >= 0; i--)
            {
                var entry = history[i];
                // Requiring EndTime after StartTime skips successes with zero or inverted timings.
                // For example, 10:00 to 10:05 gives 300 seconds.
                if (entry.Success && entry.EndTime > entry.StartTime)
                    return (entry.EndTime - entry.StartTime).TotalSeconds;
            }
            return null;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to read total backup duration from history");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every caller invokes this while holding the gate. It fetches the capped newest entries and
    /// returns them as a new array.
    /// </summary>
    private IReadOnlyList<BackupHistoryEntry> GetHistoryUnlocked(string udid)
    {
        // The repository answers newest first; this manager's callers read oldest first.
        return _repository.GetByUdidAsync(udid, MaxHistoryEntriesPerDevice).GetAwaiter().GetResult().Reverse().ToArray();
    }
}
