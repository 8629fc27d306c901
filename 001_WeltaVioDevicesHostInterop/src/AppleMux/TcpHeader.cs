using System.Buffers.Binary;

namespace WeltaVio.Devices.HostInterop.AppleMux;

using WeltaVio.Core.Models;

/// <summary>TCP header as carried in a usbmux Tcp packet.</summary>
internal readonly record struct TcpHeader(
    ushort SourcePort, ushort DestinationPort, uint Seq, uint Ack, TcpFlags Flags, ushort Window);
