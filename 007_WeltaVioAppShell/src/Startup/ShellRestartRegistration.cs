using System.Runtime.InteropServices;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Registers the Shell for automatic restart by Windows Restart Manager, excluding restarts
/// after a crash, a hang or a reboot.
/// </summary>
public static class ShellRestartRegistration
{
    private const uint RESTART_NO_CRASH = 0x00000001;
    private const uint RESTART_NO_HANG = 0x00000002;
    private const uint RESTART_NO_REBOOT = 0x00000008;
    /// <summary>
    /// Restart is requested only for other cases, such as installer-driven shutdowns; crashes,
    /// hangs and reboots do not relaunch the Shell.
    /// </summary>
    internal const uint RestartFlags = RESTART_NO_CRASH | RESTART_NO_HANG | RESTART_NO_REBOOT;

    [DllImport("kernel32.dll", EntryPoint = "RegisterApplicationRestart", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart([MarshalAs(UnmanagedType.LPWStr)] string? pwzCommandline, uint dwFlags);

    public static bool Register(string? commandLine = null)
    {
        try
        {
            // Zero is success for this API; any other return maps to false.
            return RegisterApplicationRestart(commandLine, RestartFlags) == 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
