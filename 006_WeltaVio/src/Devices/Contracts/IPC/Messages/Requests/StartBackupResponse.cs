using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Response to a start backup request.
/// </summary>
[MessageContract]
public class StartBackupResponse : ResponseBase
{
    /// <summary>
    /// If <see cref="ResponseBase.Success"/> is false, what happened on the Python client side,
    /// mapped 1:1 by name into <see cref="BackupErrorCode"/>. Null for an already-running backup,
    /// or any of the client-level connectivity failures the handler checks before ever calling
    /// the Python client at all.
    /// </summary>
    public BackupErrorCode? BackupErrorCode { get; set; }
}
