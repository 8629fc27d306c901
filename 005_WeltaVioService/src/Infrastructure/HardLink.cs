using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Creates a hard link (a second name for the same file data): <c>CreateHardLinkW</c> on Windows,
/// <c>link(2)</c> elsewhere. Failures surface as <see cref="Win32Exception"/> carrying the OS error code.
/// </summary>
public static class HardLink
{
    public static void Create(string linkPath, string existingPath)
    {
        bool ok = OperatingSystem.IsWindows()
            ? CreateHardLinkW(linkPath, existingPath, IntPtr.Zero)
            : link(existingPath, linkPath) == 0;
        if (!ok)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Could not link '{linkPath}' to '{existingPath}'");
    }

    /// <summary>
    /// True for the errors that mean "this volume pair cannot hard-link" (different volumes, a file system
    /// without links, the link limit), where copying the bytes is the right fallback.
    /// </summary>
    public static bool IsUnsupported(Win32Exception ex) => OperatingSystem.IsWindows()
        ? ex.NativeErrorCode is 1 /* INVALID_FUNCTION */ or 17 /* NOT_SAME_DEVICE */ or 50 /* NOT_SUPPORTED */ or 1142 /* TOO_MANY_LINKS */
        : ex.NativeErrorCode is 1 /* EPERM */ or 18 /* EXDEV */ or 31 /* EMLINK */ or 38 /* ENOSYS */ or 95 /* EOPNOTSUPP */;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int link([MarshalAs(UnmanagedType.LPUTF8Str)] string oldpath, [MarshalAs(UnmanagedType.LPUTF8Str)] string newpath);
}
