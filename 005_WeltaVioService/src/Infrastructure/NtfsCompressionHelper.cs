using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Turns on NTFS compression for a folder, so files written into it later are compressed by the
/// file system. Windows only: elsewhere there is no per-folder compression attribute and the call
/// does nothing. Failures are logged, never thrown.
/// </summary>
public static class NtfsCompressionHelper
{
    private const uint FsctlSetCompression = 0x9C040;
    private const ushort CompressionFormatDefault = 1;
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint FileShareReadWrite = 0x3, OpenExisting = 3, FileFlagBackupSemantics = 0x02000000;

    public static void ApplyCompression(string directory, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogDebug("NTFS compression skipped on this platform: {Path}", directory);
            return;
        }

        try
        {
            if ((File.GetAttributes(directory) & FileAttributes.Compressed) != 0)
            {
                return;
            }

            using SafeFileHandle handle = CreateFileW(directory, GenericRead | GenericWrite, FileShareReadWrite,
                IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                logger.LogWarning("Could not open {Path} to enable compression (error {Error})", directory, Marshal.GetLastPInvokeError());
                return;
            }

            ushort format = CompressionFormatDefault;
            if (!DeviceIoControl(handle, FsctlSetCompression, ref format, sizeof(ushort), IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                logger.LogWarning("Enabling NTFS compression failed for {Path} (error {Error})", directory, Marshal.GetLastPInvokeError());
                return;
            }

            logger.LogInformation("NTFS compression enabled for {Path}", directory);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Enabling NTFS compression failed for {Path}", directory);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref ushort lpInBuffer,
        uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);
}
