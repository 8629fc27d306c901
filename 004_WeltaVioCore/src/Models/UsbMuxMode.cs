namespace WeltaVio.Core.Models;

/// <summary>
/// Discovery strategy for physical iOS devices. Auto prefers Apple's usbmuxd when reachable and falls back to direct MuxTransportBase threads when usbmuxd is unavailable. Apple forces the native Windows channel; Direct disables native and uses only the in-repo MuxTransportBase transport. Apple and Direct intentionally do not auto-promote — they reflect explicit operator intent for isolating native vs direct behavior.
/// </summary>
public enum UsbMuxMode
{
    /// <summary>
    /// Only Auto falls back between transports; Apple and Direct stay fixed even when their channel
    /// is unavailable, so a failure surfaces instead of being masked.
    /// </summary>
    Auto,
    Apple,
    Direct,
    Automatic = Auto, AppleDevices = Apple, Native = Apple, BuiltIn = Direct
}
