/*
 * Lists present USB devices through the Win32 SetupAPI and keeps those whose instance ID, or
 * failing that whose hardware ID property, starts with the Apple vendor prefix. Each kept device
 * is reported with its instance ID, a UDID taken from the last instance-ID segment when it has the
 * expected hex shape, and whether Configuration Manager sets the problem bit on its devnode. Every
 * call opens and destroys its own device information set, and the helpers use the
 * query-size-then-fill two-call pattern.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop;

/// <summary>
/// Record holding info about an Apple USB device.
/// </summary>
public record AppleUsbDeviceInfo(string InstanceId, string? Udid, bool HasError);

/// <summary>
/// Probes Windows for Apple USB devices (Vendor ID 05AC).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class AppleUsbDeviceProbe : IAppleUsbDeviceProbe
{
    private const string AppleVendorIdHardwareIdPrefix = @"USB\VID_05AC";

    // Win32 Setup API constants
    private const int DIGCF_PRESENT = 0x00000002;
    private const int DIGCF_ALLCLASSES = 0x00000004;
    private const int SPDRP_HARDWAREID = 0x00000001;
    private const uint DN_HAS_PROBLEM = 0x00000400;
    private const int CR_SUCCESS = 0x00000000;

    /// <summary>
    /// Layout must match the native structure; cbSize is set to the marshalled size before
    /// enumeration, because SetupDiEnumDeviceInfo requires it to be filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public nint Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(
        nint ClassGuid,
        string? Enumerator,
        nint hwndParent,
        int Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint DeviceInfoSet,
        uint MemberIndex,
        ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        nint DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        int Property,
        out uint PropertyRegDataType,
        byte[]? buffer,
        uint bufferSize,
        out uint requiredSize);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint DeviceInfoSet,
        ref SP_DEVINFO_DATA DeviceInfoData,
        [MarshalAs(UnmanagedType.LPArray)] char[]? DeviceInstanceId,
        uint DeviceInstanceIdSize,
        out uint RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);

    [DllImport("cfgmgr32.dll", SetLastError = true)]
    private static extern int CM_Get_DevNode_Status(
        out uint pulStatus,
        out uint pulProblemNumber,
        uint dnDevInst,
        uint ulFlags);

    /// <inheritdoc/>
    public bool AnyAppleUsbDevicePresent()
    {
        return EnumerateAppleUsbDevices().Count > 0;
    }

    /// <inheritdoc/>
    public IReadOnlyList<AppleUsbDeviceInfo> EnumerateAppleUsbDevices()
    {
        var results = new List<AppleUsbDeviceInfo>();

        // No class GUID and no parent window: pass zero pointers.
        var deviceInfoSet =
            SetupDiGetClassDevs(nint.Zero, "USB", nint.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        // Both zero and -1 (the invalid-handle value) are treated as failure; the caller then gets
        // an empty list rather than an exception.
        if (deviceInfoSet == nint.Zero || deviceInfoSet == new nint(-1))
        {
            return results;
        }

        try
        {
            var devInfoData = new SP_DEVINFO_DATA
            {
                cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>()
            };

            // Indexes run from 0 until SetupDiEnumDeviceInfo returns false, which ends the loop
            // both at the end of the set and on any other error.
            for (uint i = 0; SetupDiEnumDeviceInfo(deviceInfoSet, i, ref devInfoData); i++)
            {
                var instanceId = GetInstanceId(deviceInfoSet, ref devInfoData);
                // Devices whose instance ID cannot be read are skipped entirely, even if their
                // hardware ID would match.
                if (instanceId == null)
                {
                    continue;
                }

                // Check for Vendor ID match
                // Instance ID is typically: USB\VID_05AC&PID_XXXX\UDID
                var isApple = instanceId.StartsWith(AppleVendorIdHardwareIdPrefix, StringComparison.OrdinalIgnoreCase);

                // Verify by property if not obviously Apple
                if (!isApple && !DeviceHasAppleVendorId(deviceInfoSet, ref devInfoData))
                {
                    continue;
                }

                var hasError = HasProblemCode(devInfoData.DevInst);

                // Extract UDID from Instance ID
                var udid = ExtractUdidFromInstanceId(instanceId);

                results.Add(new AppleUsbDeviceInfo(instanceId, udid, hasError));
            }
        }
        finally
        {
            // Runs even if a helper throws, so the device information set is released on every
            // path out of the loop.
            SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }

        return results;
    }

    /// <summary>
    /// Reads the hardware ID property as raw bytes and decodes it as UTF-16. The property is a
    /// multi-string, so StartsWith only sees its first entry.
    /// </summary>
    private static bool DeviceHasAppleVendorId(nint deviceInfoSet, ref SP_DEVINFO_DATA devInfoData)
    {
        // First call to get required buffer size
        SetupDiGetDeviceRegistryProperty(
            deviceInfoSet,
            ref devInfoData,
            SPDRP_HARDWAREID,
            out _,
            null,
            0,
            out var requiredSize);

        // The sizing call's return value is ignored; a zero size means the property is absent or
        // unreadable, and the device is treated as non-Apple.
        if (requiredSize == 0)
        {
            return false;
        }

        var buffer = new byte[(int)requiredSize];
        if (!SetupDiGetDeviceRegistryProperty(
            deviceInfoSet, ref devInfoData, SPDRP_HARDWAREID, out _,
            buffer, (uint)buffer.Length, out _))
        {
            return false;
        }

        // Trailing NULs from the multi-string terminator are trimmed; embedded NULs between
        // entries stay.
        var hwid = Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        return hwid.StartsWith(AppleVendorIdHardwareIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same two-call pattern, but the size is counted in characters, so the buffer is a char array
    /// of that length, terminator included.
    /// </summary>
    private static string? GetInstanceId(nint deviceInfoSet, ref SP_DEVINFO_DATA devInfoData)
    {
        SetupDiGetDeviceInstanceId(deviceInfoSet, ref devInfoData, null, 0, out var requiredSize);
        if (requiredSize == 0)
        {
            return null;
        }

        var buffer = new char[(int)requiredSize];
        if (!SetupDiGetDeviceInstanceId(
            deviceInfoSet, ref devInfoData, buffer, (uint)buffer.Length, out _))
        {
            return null;
        }

        // Convert char array to string and remove null termination
        return new string(buffer).TrimEnd('\0');
    }

    /// <summary>
    /// Returns true only when the status query succeeds and the problem bit is set; a failed query
    /// counts as no error.
    /// </summary>
    private static bool HasProblemCode(uint devInst)
    {
        uint status, problem;
        var cmResult = CM_Get_DevNode_Status(out status, out problem, devInst, 0);
        if (cmResult != CR_SUCCESS)
        {
            return false;
        }

        return (status & DN_HAS_PROBLEM) != 0;
    }

    /// <summary>
    /// Accepts the segment after the last backslash only if, with dashes removed, it is 24 or 40
    /// hex digits, and returns it with dashes kept. For example 8 hex digits, a dash and 16 hex
    /// digits cleans to 24 and is returned as written; a tail with '&amp;' or another length gives
    /// null.
    /// </summary>
    internal static string? ExtractUdidFromInstanceId(string instanceId)
    {
        var lastBackslash = instanceId.LastIndexOf('\\');
        if (lastBackslash < 0 || lastBackslash >= instanceId.Length - 1)
        {
            return null;
        }

        var udid = instanceId.Substring(lastBackslash + 1);

        if (udid.Contains('&'))
        {
            return null;
        }

        var clean = udid.Replace("-", "");
        if (clean.Length != 24 && clean.Length != 40)
        {
            return null;
        }

        foreach (var c in clean)
        {
            if (!Uri.IsHexDigit(c))
            {
                return null;
            }
        }

        return udid;
    }
}
