using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Creates a hard link (a second name for the same file data): CreateHardLinkW on Windows,
/// link(2) elsewhere. Failures throw <see cref="Win32Exception"/> with the OS error code.
/// </summary>
public static class HardLink
{
    // Windows: ERROR_INVALID_FUNCTION, ERROR_NOT_SAME_DEVICE, ERROR_NOT_SUPPORTED, ERROR_TOO_MANY_LINKS.
    private static readonly int[] WindowsUnsupported = [1, 17, 50, 1142];

    // Unix errno: EPERM (file system without hard links), EXDEV, EMLINK, EOPNOTSUPP (Linux 95, macOS 45).
    private static readonly int[] UnixUnsupported = [1, 18, 31, 95, 45];

    /// <summary>Creates <paramref name="linkPath"/> as a hard link to the existing <paramref name="existingPath"/>.</summary>
    public static void Create(string linkPath, string existingPath)
    {
        bool ok = OperatingSystem.IsWindows()
            ? CreateHardLinkW(linkPath, existingPath, IntPtr.Zero)
            : link(existingPath, linkPath) == 0;
        if (!ok)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>
    /// True when the error means the volume cannot hold a hard link here, so a byte copy is the
    /// right fallback; other errors (missing file, access denied) are real failures.
    /// </summary>
    public static bool IsUnsupported(Win32Exception exception)
        => (OperatingSystem.IsWindows() ? WindowsUnsupported : UnixUnsupported).Contains(exception.NativeErrorCode);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);
}
