namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
///     Lifecycle of a mux-connection handle: Connecting, Connected, Closed.
/// </summary>
internal enum MuxConnectionState
{
    /// <summary>Connection is being established.</summary>
    Connecting = 0,

    /// <summary>Connection is established.</summary>
    Connected = 1,

    /// <summary>Connection is closed.</summary>
    Closed = 2,
}
