namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Which path the engine uses to stream the snapshot bytes from
/// a paired WiFi device. Two mutually-exclusive paths today:
/// </summary>
public enum WifiBackupTransport
{
    /// <summary>
    /// <b>Default.</b> Dial the device's advertised TCP address
    /// directly using the <see cref="TransportBackupEvent.WiFiNetworkAddress"/>
    /// bytes from the lockdown reply. Leaves usbmuxd-relay
    /// entirely out of the picture.
    ///
    /// Works today on reKey'd devices (WE19 and later) where
    /// the source endpoint is the cleartext kDNSServiceCompressionMax
    /// compressed RNAddr. The kc[24:48] AES-256 layer peels off
    /// first in <c>SnapshotBackupService</c>; what's left on the
    /// wire is cleartext and TCP-dialable.
    /// </summary>
    TcpDirect,

    /// <summary>
    /// **Opt-in fallback.** Open a <c>connType=
    /// ConnectionTypeNetwork</c> channel via the same local-bridge
    /// <c>connect</c> pipe USB sync uses. Leaves RE'd <c>RNAddr</c>
    /// IPv6 blocks in place on the wire — the bridge's
    /// in-kernel routing table still recognises them — so the
    /// snapshot bytes stream through the bridge's relay.
    /// </summary>
    UsbmuxRelay,
    Usbmux = UsbmuxRelay, Wifi = TcpDirect
}
