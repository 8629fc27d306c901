using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Shared.Environment;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Registers this workspace's activation scheme (<see cref="EnvironmentalTruth.ActivationScheme"/>) for the
/// current user under <c>HKCU\Software\Classes</c>, pointing at the shell executable, and stamps the owning
/// process id so a registration whose process is gone can be pruned. URL schemes are a Windows registry
/// feature; elsewhere nothing is written and the scheme name is still returned.
/// </summary>
public sealed class ProtocolSchemeRegistrar(ILogger<ProtocolSchemeRegistrar> logger) : IProtocolSchemeRegistrar
{
    private const string ClassesKey = @"Software\Classes";
    private const string OwnerValue = "WeltaVioOwnerPid";
    private string? _registered;

    public string Register(string shellExecutablePath)
    {
        var scheme = EnvironmentalTruth.ActivationScheme;
        if (!OperatingSystem.IsWindows())
            return scheme;

        using var key = Registry.CurrentUser.CreateSubKey($@"{ClassesKey}\{scheme}");
        key.SetValue(string.Empty, $"URL:{scheme}");
        key.SetValue("URL Protocol", string.Empty);
        key.SetValue(OwnerValue, Environment.ProcessId);
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue(string.Empty, $"\"{shellExecutablePath}\" \"%1\"");
        _registered = scheme;
        logger.LogInformation("Registered {Scheme}: -> {Shell}", scheme, shellExecutablePath);
        return scheme;
    }

    public void Unregister()
    {
        if (_registered is null || !OperatingSystem.IsWindows())
            return;
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"{ClassesKey}\{_registered}", throwOnMissingSubKey: false);
            _registered = null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            logger.LogWarning(ex, "Could not remove the {Scheme}: registration", _registered);
        }
    }

    public void PruneStale()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var classes = Registry.CurrentUser.OpenSubKey(ClassesKey, writable: true);
            if (classes is null)
                return;
            foreach (var name in classes.GetSubKeyNames().Where(n => n.StartsWith(EnvironmentalTruth.ActivationSchemeStem, StringComparison.OrdinalIgnoreCase)))
            {
                using var key = classes.OpenSubKey(name);
                if (key?.GetValue(OwnerValue) is int pid && !IsRunning(pid))
                {
                    classes.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
                    logger.LogInformation("Pruned stale {Scheme}: registration of process {Pid}", name, pid);
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            logger.LogWarning(ex, "Could not prune stale scheme registrations");
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
