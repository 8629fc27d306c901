namespace WeltaVio.Service.Abstractions;

/// <summary>
/// Injectable clock, delay and process-read timeout source.
/// </summary>
public interface ITimeProvider
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default);

    DateTime UtcNow { get; }

    /// <summary>
    /// Bound for reading output from a spawned process.
    /// </summary>
    TimeSpan ProcessReadTimeout { get; }
}
