namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
///     Flag bits carried in each TCP-encapsulation frame, mirroring the standard
///     TCP header's flag byte but narrowed to SYN, RST and ACK. Combined bit-OR style.
/// </summary>
[System.Flags]
internal enum TcpFlags : byte
{
    /// <summary>No flags set (normal data segment).</summary>
    None = 0,

    /// <summary>Connection open; peer must ACK.</summary>
    Syn = 0x02,

    /// <summary>Connection reset; abort immediately.</summary>
    Rst = 0x04,

    /// <summary>Acknowledgment of peer's data/SYN.</summary>
    Ack = 0x10,
}
