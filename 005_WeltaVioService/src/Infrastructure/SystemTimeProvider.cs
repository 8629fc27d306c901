using WeltaVio.Service.Abstractions;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// The system-clock implementation of <see cref="ITimeProvider"/>; <see cref="ITimeProvider.DelayAsync"/> is plain
/// <see cref="Task.Delay(TimeSpan, CancellationToken)"/>, so a fake can replace it in tests.
/// </summary>
public sealed class SystemTimeProvider : ITimeProvider
{
    /// <inheritdoc />
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken = default)
        => Task.Delay(delay, cancellationToken);

    /// <inheritdoc />
    public DateTime UtcNow => DateTime.UtcNow;

    /// <summary>
    /// Fixed at ten seconds; unlike the members above it does not come from the clock.
    /// </summary>
    public TimeSpan ProcessReadTimeout => TimeSpan.FromSeconds(10);
}
