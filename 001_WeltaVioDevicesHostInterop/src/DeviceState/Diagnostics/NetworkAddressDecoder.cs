using System.Net;

namespace WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

/// <summary>
/// Decodes a raw <c>sockaddr</c> buffer (as returned by <c>GetAdaptersAddresses</c>) into a human-readable
/// address string. Kept separate from <see cref="NetworkInterfaceIpDiagnostics"/> so the decoding logic is
/// synchronous and directly unit-testable with byte-array literals, without any dependency on the network
/// stack or adapter enumeration. Handles IPv4 and IPv6 sockaddr forms. Malformed or unrecognized buffers
/// return a <c>(malformed:N bytes)</c> marker rather than throwing, so a single bad adapter entry never
/// aborts the whole enumeration.
/// </summary>
internal static class NetworkAddressDecoder
{
    /// <summary>IPv4 address family value (AF_INET = 2).</summary>
    private const int AfInet = 2;

    /// <summary>IPv6 address family value used on Linux (AF_INET6 = 10).</summary>
    private const int AfInet6Linux = 10;

    /// <summary>IPv6 address family value used on BSD-derived systems (AF_INET6 = 30).</summary>
    private const int AfInet6Bsd = 30;

    /// <summary>IPv6 address family value used on Windows (AF_INET6 = 23).</summary>
    private const int AfInet6Windows = 23;

    /// <summary>Byte offset of the four-byte IPv4 address in an AF_INET sockaddr buffer.</summary>
    private const int Ipv4Offset = sizeof(short) * 2;

    /// <summary>Byte offset of the sixteen-byte IPv6 address in an AF_INET6 sockaddr buffer.</summary>
    private const int Ipv6Offset = sizeof(short) + sizeof(ushort) + sizeof(uint);

    /// <summary>Byte length of an IPv4 address.</summary>
    private const int Ipv4Length = sizeof(uint);

    /// <summary>Byte length of an IPv6 address.</summary>
    private const int Ipv6Length = 16;

    /// <summary>Sentinel string returned when no address bytes are provided.</summary>
    public const string None = "(none)";

    /// <summary>
    /// Decodes <paramref name="address"/> into a human-readable IP address string.
    /// </summary>
    /// <param name="address">The raw sockaddr byte buffer, or null.</param>
    /// <returns>
    /// A dotted-decimal or colon-hex IP address string, <c>"(none)"</c> when the buffer is null or empty,
    /// or a <c>"(malformed:N bytes)"</c> marker when the buffer cannot be interpreted.
    /// </returns>
    public static string Decode(byte[]? address)
    {
        if (address is null || address.Length == 0)
        {
            return None;
        }

        try
        {
            // A BSD-style sockaddr stores its length (16 or 28) in byte 0 and the family in byte 1;
            // a little-endian 16-bit family has its value in byte 0 and zero in byte 1.
            var family = address.Length >= 2 && address[0] is 16 or 28 && address[1] != 0 ? address[1] : address[0];

            // Here AfInet is 2, so the address sits at bytes 4 to 7, after the family and port
            // fields.
            if (family == AfInet && address.Length >= Ipv4Offset + Ipv4Length)
            {
                return new IPAddress(address[Ipv4Offset..(Ipv4Offset + Ipv4Length)]).ToString();
            }

            if ((family == AfInet6Linux || family == AfInet6Bsd || family == AfInet6Windows)
                && address.Length >= Ipv6Offset + Ipv6Length)
            {
                // Here the address sits at bytes 8 to 23, after the family, port and flow-info
                // fields; the scope id is not used.
                return new IPAddress(address[Ipv6Offset..(Ipv6Offset + Ipv6Length)]).ToString();
            }

            // Some OS versions return just the raw address bytes without the family/port prefix
            // (e.g. 4-byte IPv4 or 16-byte IPv6 directly). Accept those as a secondary path.
            if (address.Length == Ipv4Length || address.Length == Ipv6Length)
            {
                return new IPAddress(address).ToString();
            }

            return Malformed(address.Length);
        }
        catch
        {
            // IPAddress rejects unexpected lengths by throwing; this catch keeps the documented
            // behaviour of never throwing out of Decode.
            return Malformed(address.Length);
        }
    }

    private static string Malformed(int byteCount) => $"(malformed:{byteCount} bytes)";
}
