using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Last update-check result for the caller's channel. Reads cached state — never triggers a
/// check — and is allowed in the service's degraded update-only mode.
/// </summary>
[MessageContract(ResponseType = typeof(GetUpdateStatusResponse), Version = "1.0.0")]
public class GetUpdateStatusRequest : RequestBase
{
}
