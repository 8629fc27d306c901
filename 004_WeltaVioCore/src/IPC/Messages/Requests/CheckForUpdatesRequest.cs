using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Asks the host to acquire and verify the signed plan for the current WeltaVio release channel.
/// The check fetches the off-box manifest, verifies its signature, runs the signed plan gates
/// (licence state and entitlement) and fetches the components. The verified plan is held in the
/// host's memory, never persisted. Apply then replays the verified plan, so a tampered manifest
/// between check and apply cannot cross the verified file set.
/// </summary>
/// <remarks>
/// There is no request identity or channel field: the supervisor acts under its own identity, and the
/// IPC client never selects a channel.
/// </remarks>
[MessageContract(ResponseType = typeof(CheckForUpdatesResponse), Version = "1.0.0")]
public class CheckForUpdatesRequest : RequestBase
{
}
