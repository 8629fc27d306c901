using Netimobiledevice.Usbmuxd;

namespace WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

/// <summary>
/// Centralized mapping of <see cref="UsbmuxdConnectionType"/> enum values to stable diagnostic label
/// strings. Unknown values return <c>Unknown(N)</c> so callers can still log them rather than swallow data.
/// </summary>
/// <remarks>
/// Lets every diagnostic emitter produce the same enum-to-label string from one authoritative code path.
/// </remarks>
internal static class TransportNameMapping
{
    /// <summary>
    /// Returns the stable diagnostic label for a single <see cref="UsbmuxdConnectionType"/> value.
    /// <list type="bullet">
    ///   <item><c>Usb</c> → <c>"Usb"</c></item>
    ///   <item><c>WiFi</c> → <c>"WiFi"</c></item>
    ///   <item><c>None</c> → <c>"None"</c></item>
    ///   <item>Any other value → <c>"Unknown(N)"</c> where N is the integer value.</item>
    /// </list>
    /// </summary>
    public static string ToLabel(UsbmuxdConnectionType connectionType) => connectionType switch
    {
        UsbmuxdConnectionType.Usb => "Usb",
        UsbmuxdConnectionType.WiFi => "WiFi",
        UsbmuxdConnectionType.None => "None",
        _ => $"Unknown({(int)connectionType})",
    };

    /// <summary>
    /// Joins a sequence of <see cref="UsbmuxdConnectionType"/> values into a human-readable label using
    /// <c>+</c> as the delimiter. An empty sequence returns <c>"None"</c>.
    /// </summary>
    public static string ToSetLabel(IEnumerable<UsbmuxdConnectionType> transports)
    {
        // Duplicates and their order are kept as given, so a sequence of Usb, Usb yields
        // "Usb+Usb".
        var joined = string.Join("+", transports.Select(ToLabel));
        // An empty sequence joins to "", which is replaced here so the empty set reads the same as
        // a single None.
        return joined.Length == 0 ? "None" : joined;
    }
}
