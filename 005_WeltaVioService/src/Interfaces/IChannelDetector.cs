using WeltaVio.Core.IPC;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Derives an update channel from the running assembly's version.
/// </summary>
public interface IChannelDetector
{
    /// <summary>
    /// Returns the detected update channel.
    /// </summary>
    UpdateChannel Detect();
}
