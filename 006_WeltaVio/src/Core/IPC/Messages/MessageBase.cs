/*
 * Message base; ProtocolVersion is "1.0.0" unless a subclass overrides it.
 */
namespace WeltaVio.Core.IPC.Messages;

public abstract class MessageBase
{
    public virtual string ProtocolVersion => "1.0.0";
}
