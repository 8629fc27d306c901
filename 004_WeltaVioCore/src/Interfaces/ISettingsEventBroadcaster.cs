using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.IPC.Events;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Broadcasts service configuration changes to connected clients.
/// </summary>
public interface ISettingsEventBroadcaster
{
    /// <summary>
    /// Broadcasts a <see cref="ServiceSettingsChangedEvent"/> to connected clients, with the
    /// originating connection optionally identified.
    /// </summary>
    Task BroadcastSettingsChangedAsync(ServiceSettingsChangedEvent settingsEvent, string? originConnectionId = null, CancellationToken cancellationToken = default);
}
