namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Prevents the OS from idle-sleeping while the app holds an active device
/// connection. <see cref="Block"/> returns an IDisposable handle;
/// disposing it releases the hold. A null/no-op default keeps headless runs
/// working.
/// </summary>
public interface ISleepBlocker
{
    /// <summary>
    /// Callers must dispose the returned handle to release the hold.
    /// </summary>
    IDisposable Block(string reason);
}

/// <summary>
/// A no-op ISleepBlocker for headless paths—nothing to block, disposing
/// the handle is harmless. The real OS-level implementation arrived with
/// DesktopSleepBlocker.
/// </summary>
public sealed class NullSleepBlocker : ISleepBlocker
{
    /// <summary>
    /// Each call returns a fresh handle, and the reason is ignored.
    /// </summary>
    public IDisposable Block(string reason) => new NoHandle();

    private sealed class NoHandle : IDisposable
    {
        /// <summary>
        /// Empty on purpose, so disposing twice or never has no effect.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
