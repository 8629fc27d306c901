using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests
{
    /// <summary>
    /// Requests the current service status.
    /// </summary>
    [MessageContract]
    public class GetStatusRequest : RequestBase
    {
    }
}
