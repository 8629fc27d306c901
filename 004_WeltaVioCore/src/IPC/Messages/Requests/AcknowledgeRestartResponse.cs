namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Confirms an <see cref="AcknowledgeRestartRequest"/> cleared the pending marker.
/// </summary>
public class AcknowledgeRestartResponse : ResponseBase
{
}
