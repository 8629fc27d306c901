namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
///     Wire-protocol tag in every USBMux frame header. Values are part of the
///     over-the-wire format, not ours to choose.
/// </summary>
internal enum MuxProtocol : uint
{
    /// <summary>Version handshake.</summary>
    Version = 0,

    /// <summary>Control messages.</summary>
    Control = 1,

    /// <summary>Setup frame.</summary>
    Setup = 2,

    /// <summary>TCP-encapsulation tunnel.</summary>
    Tcp = 6,
}
