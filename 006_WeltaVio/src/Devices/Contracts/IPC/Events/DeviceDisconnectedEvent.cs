/*
 * Versioned event with no members beyond those inherited from EventBase.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Events;

[MessageContract(Version = "1.0.0")]
public class DeviceDisconnectedEvent : EventBase
{
}
