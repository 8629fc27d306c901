/*
 * Finds and opens Apple USB interfaces that Windows has bound to WinUSB, then moves raw bytes over
 * them through SetupAPI and WinUSB P/Invoke. EnumerateInterfacePaths lists device paths whose text
 * contains the Apple vendor id. Open turns one path into an instance that owns a file handle and
 * the WinUSB handle made from it, with the bulk in and out pipe ids and the serial and product id
 * read from the USB descriptors. Read and Write then each run one blocking transfer on those
 * pipes, and Dispose releases the handles once, in the reverse of the order Open made them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// A phone's usbmux interface bound to WinUSB (no Apple driver owns it): its two bulk pipes carry
/// the mux frames. <see cref="Serial"/> is the USB serial number (the UDID),
/// <see cref="ProductId"/> the USB product id.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class AppleMuxDevice : IMuxPipe
{
    // Device interface class that WinUSB registers for a generically bound interface.
    private static readonly Guid WinUsbInterfaceClass = new("DEE824EF-729B-4A0E-9C14-B7117D33A817");
    private const string AppleVendor = "vid_05ac";
    private const int DigcfPresent = 0x02;
    private const int DigcfDeviceInterface = 0x10;
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x3, OpenExisting = 3, FileFlagOverlapped = 0x40000000;
    /// <summary>
    /// Pipe type value for bulk endpoints, compared against PipeInformation.PipeType.
    /// </summary>
    private const byte BulkPipe = 2;
    private const uint ShortPacketTerminate = 0x01;

    private readonly SafeFileHandle _file;
    private readonly nint _winUsb;
    private readonly byte _inPipe;
    private readonly byte _outPipe;
    /// <summary>
    /// Set to 1 by the first Dispose; Interlocked.Exchange on it makes any later call a no-op.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Takes ownership of both handles; Open builds an instance only after every query has
    /// succeeded.
    /// </summary>
    private AppleMuxDevice(SafeFileHandle file, nint winUsb, byte inPipe, byte outPipe, string serial, int productId)
    {
        _file = file;
        _winUsb = winUsb;
        _inPipe = inPipe;
        _outPipe = outPipe;
        Serial = serial;
        ProductId = productId;
    }

    public string Serial { get; }
    public int ProductId { get; }

    /// <summary>Paths of the present Apple interfaces bound to WinUSB.</summary>
    public static IReadOnlyList<string> EnumerateInterfacePaths()
    {
        var paths = new List<string>();
        var classGuid = WinUsbInterfaceClass;
        var set = SetupDiGetClassDevs(ref classGuid, null, 0, DigcfPresent | DigcfDeviceInterface);
        // Zero or -1 (the invalid handle value) means no device set was built, so an empty list is
        // returned rather than an exception.
        if (set == 0 || set == -1)
            return paths;
        try
        {
            var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            // Indexes interfaces from 0 until the enumeration call returns false, which ends the
            // loop both when there are no more items and on any other error.
            for (uint i = 0; SetupDiEnumDeviceInterfaces(set, 0, ref classGuid, i, ref data); i++)
            {
                // A call with no buffer only reports the needed size in needed; its false return
                // is expected and ignored.
                SetupDiGetDeviceInterfaceDetail(set, ref data, 0, 0, out var needed, 0);
                var detail = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit, 6 on 32-bit.
                    Marshal.WriteInt32(detail, nint.Size == 8 ? 8 : 6);
                    // An interface whose detail cannot be read is skipped; the finally block still
                    // frees the buffer.
                    if (!SetupDiGetDeviceInterfaceDetail(set, ref data, detail, needed, out _, 0))
                        continue;
                    // The device path string starts right after the 4-byte cbSize field.
                    var path = Marshal.PtrToStringUni(detail + 4);
                    // The vendor id is matched case-insensitively because path case may differ.
                    if (path is not null && path.Contains(AppleVendor, StringComparison.OrdinalIgnoreCase))
                        paths.Add(path);
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return paths;
    }

    /// <summary>Opens the interface at <paramref name="path"/>; <see cref="Win32Exception"/> when it
    /// cannot be opened or has no bulk pipe pair.</summary>
    public static AppleMuxDevice Open(string path)
    {
        // WinUSB expects a handle opened for overlapped I/O, so the file is opened with that flag
        // even though the transfers below pass no OVERLAPPED.
        var file = CreateFile(path, GenericRead | GenericWrite, FileShareReadWrite, 0, OpenExisting, FileFlagOverlapped, 0);
        if (file.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"cannot open {path}");
        // Starts at zero so the catch block can tell whether WinUsb_Initialize produced a handle
        // that must be freed.
        nint winUsb = 0;
        try
        {
            if (!WinUsb_Initialize(file, out winUsb))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "WinUSB does not drive this interface");
            if (!WinUsb_QueryInterfaceSettings(winUsb, 0, out var setting))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            byte inPipe = 0, outPipe = 0;
            // Walks every endpoint of alternate setting 0 and keeps only bulk pipes; if several
            // bulk pipes share a direction, the last one found wins.
            for (byte e = 0; e < setting.NumEndpoints; e++)
            {
                if (!WinUsb_QueryPipe(winUsb, 0, e, out var pipe) || pipe.PipeType != BulkPipe)
                    continue;
                // Bit 0x80 of an endpoint address marks the device-to-host (in) direction.
                if ((pipe.PipeId & 0x80) != 0) inPipe = pipe.PipeId;
                else outPipe = pipe.PipeId;
            }
            // A pipe id of 0 is never a bulk endpoint, so 0 here means that direction was not
            // found.
            if (inPipe == 0 || outPipe == 0)
                throw new Win32Exception("the interface has no bulk pipe pair");
            // A frame that fills whole packets is ended with a zero-length packet.
            byte on = 1;
            WinUsb_SetPipePolicy(winUsb, outPipe, ShortPacketTerminate, 1, ref on);
            // The standard USB device descriptor is 18 bytes; type 1 asks for it at index 0 with
            // no language.
            var device = new byte[18];
            if (!WinUsb_GetDescriptor(winUsb, 1, 0, 0, device, (uint)device.Length, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // idProduct sits little-endian at bytes 10 and 11, so bytes 0xA8, 0x12 give 0x12A8.
            var productId = device[10] | device[11] << 8;
            // A string descriptor's length is one byte, so 255 bytes holds the largest possible
            // one.
            var serial = new byte[255];
            // Byte 16 is the iSerialNumber string index, and 0x0409 is the US English language id;
            // fewer than 2 bytes means there is no text after the header.
            if (!WinUsb_GetDescriptor(winUsb, 3, device[16], 0x0409, serial, (uint)serial.Length, out var length) || length < 2)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "the interface has no serial number");
            return new AppleMuxDevice(file, winUsb, inPipe, outPipe,
                Encoding.Unicode.GetString(serial, 2, (int)Math.Min(length, serial[0]) - 2), productId);
        }
        catch
        {
            // The handles are released in reverse order of creation before the exception is
            // rethrown, so a failed Open leaves nothing open.
            if (winUsb != 0) WinUsb_Free(winUsb);
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Blocks until the in pipe completes one transfer into buffer and returns the byte count,
    /// which the caller treats as end of stream when it is zero.
    /// </summary>
    public int Read(byte[] buffer)
    {
        if (!WinUsb_ReadPipe(_winUsb, _inPipe, buffer, (uint)buffer.Length, out var read, 0))
            throw new IOException("usbmux read failed", new Win32Exception(Marshal.GetLastWin32Error()));
        return (int)read;
    }

    /// <summary>
    /// Sends the whole frame in one transfer on the out pipe; a failure becomes an IOException with
    /// the Win32 error inside it.
    /// </summary>
    public void Write(byte[] frame)
    {
        if (!WinUsb_WritePipe(_winUsb, _outPipe, frame, (uint)frame.Length, out _, 0))
            throw new IOException("usbmux write failed", new Win32Exception(Marshal.GetLastWin32Error()));
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Aborts outstanding transfers on the in pipe before the WinUSB handle is freed, and the
        // file handle it was built on is closed last.
        WinUsb_AbortPipe(_winUsb, _inPipe);
        WinUsb_Free(_winUsb);
        _file.Dispose();
    }

    /// <summary>
    /// Mirrors SP_DEVICE_INTERFACE_DATA; Size must hold the marshalled size before the first
    /// enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClassGuid;
        public int Flags;
        public nint Reserved;
    }

    /// <summary>
    /// Mirrors the 9-byte USB interface descriptor, of which Open reads only NumEndpoints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceDescriptor
    {
        public byte Length, DescriptorType, InterfaceNumber, AlternateSetting, NumEndpoints,
            InterfaceClass, InterfaceSubClass, InterfaceProtocol, Interface;
    }

    /// <summary>
    /// Mirrors WINUSB_PIPE_INFORMATION: the pipe type as an int, the endpoint address as PipeId,
    /// then packet size and interval.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PipeInformation
    {
        public int PipeType;
        public byte PipeId;
        public ushort MaximumPacketSize;
        public byte Interval;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, nint parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint set, nint deviceInfo, ref Guid classGuid, uint index, ref DeviceInterfaceData data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref DeviceInterfaceData data, nint detail, uint size, out uint needed, nint deviceInfo);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Initialize(SafeFileHandle device, out nint handle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_Free(nint handle);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryInterfaceSettings(nint handle, byte alternate, out InterfaceDescriptor descriptor);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_QueryPipe(nint handle, byte alternate, byte index, out PipeInformation pipe);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_SetPipePolicy(nint handle, byte pipe, uint policy, uint length, ref byte value);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_GetDescriptor(nint handle, byte type, byte index, ushort language, byte[] buffer, uint length, out uint transferred);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_ReadPipe(nint handle, byte pipe, byte[] buffer, uint length, out uint transferred, nint overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_WritePipe(nint handle, byte pipe, byte[] buffer, uint length, out uint transferred, nint overlapped);

    [DllImport("winusb.dll", SetLastError = true)]
    private static extern bool WinUsb_AbortPipe(nint handle, byte pipe);
}
