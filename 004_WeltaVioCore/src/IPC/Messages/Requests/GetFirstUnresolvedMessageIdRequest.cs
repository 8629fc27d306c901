using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Resolves the first message in a chat whose body is still unresolved.
/// </summary>
[MessageContract(ResponseType = typeof(GetFirstUnresolvedMessageIdResponse))]
public class GetFirstUnresolvedMessageIdRequest : DeviceQueryRequest
{
    /// <summary>
    /// ChatId to scan.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;
}
