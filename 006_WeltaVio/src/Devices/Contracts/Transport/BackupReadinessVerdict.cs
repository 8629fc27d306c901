namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Point-in-time assessment of how ready a <see cref="DeviceStorageInfo"/> snapshot
/// makes a device for a backup, stamped with the moment the reading was taken.
/// </summary>
/// <remarks>
/// <para>
/// Pairs a <see cref="BackupReadiness"/> value with the one fact a consumer needs to
/// assess trust over time: when that determination was made. A continuous monitor can watch
/// this <see cref="SinceUtc"/> to decide that a held
/// <see cref="BackupReadiness.AwaitingUnlock"/> or
/// <see cref="BackupReadiness.AwaitingTrust"/> state has persisted long enough to require
/// action (surface guidance, re-key, stop), rather than treating every observation as fresh.
/// </para>
/// <para>
/// <see cref="SinceUtc"/> is the timestamp of the reading, not necessarily the start of a
/// continuous streak at that level. Knowing how long the current state has actually been
/// held requires correlating consecutive snapshots; <see cref="HeldFor"/> is only accurate
/// to the degree those snapshots are contiguous. A consumer that needs the true streak start
/// should anchor it itself the first time it observes a qualifying state, rather than reading
/// it back out of this record on every poll.
/// </para>
/// </remarks>
/// <param name="Readiness">The backup-readiness assessment at the instant the snapshot was taken.</param>
/// <param name="SinceUtc">
/// When <paramref name="Readiness"/> was determined, in UTC: the timestamp of the underlying
/// reading.
/// </param>
public sealed record BackupReadinessVerdict(BackupReadiness Readiness, DateTime SinceUtc)
{
    /// <summary>
    /// How long has elapsed between this assessment and <paramref name="nowUtc"/>: the age of
    /// this particular reading, not the total time the device has been held in its current
    /// <see cref="Readiness"/> state.
    /// </summary>
    /// <param name="nowUtc">The current UTC time to measure against.</param>
    /// <returns>
    /// The amount of time since the snapshot was taken (a <see cref="DateTime"/>
    /// subtraction, so no clamping: an <paramref name="nowUtc"/> earlier than
    /// <see cref="SinceUtc"/> yields a negative span).
    /// </returns>
    public TimeSpan HeldFor(DateTime nowUtc) => nowUtc - SinceUtc;
}
