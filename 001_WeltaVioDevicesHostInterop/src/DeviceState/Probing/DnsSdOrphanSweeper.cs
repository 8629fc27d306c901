using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
/// Kills dns-sd browse/resolve subprocesses of the device-sync service type that a previous
/// service process left behind (its job object gone, the child still running).
/// </summary>
internal sealed class DnsSdOrphanSweeper : IDnsSdOrphanSweeper
{
    private readonly ILogger<DnsSdOrphanSweeper> _log;

    public DnsSdOrphanSweeper(ILogger<DnsSdOrphanSweeper> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<int> SweepAsync(CancellationToken cancellationToken)
    {
        var swept = 0;
        foreach (var process in Process.GetProcessesByName("dns-sd"))
        {
            using (process)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Judge(process) != DnsSdOrphanVerdict.OrphanedAndOurs)
                    continue;
                try
                {
                    process.Kill();
                    swept++;
                    _log.LogInformation("dns-sd orphan {Pid} killed", process.Id);
                }
                catch (InvalidOperationException)
                {
                    // Exited meanwhile.
                }
            }
        }
        return Task.FromResult(swept);
    }

    /// <summary>Ours when it browses or resolves our service type; orphaned when the process
    /// that started it is gone.</summary>
    internal static DnsSdOrphanVerdict Judge(Process process)
    {
        string commandLine;
        int? parent;
        try
        {
            commandLine = File.Exists($"/proc/{process.Id}/cmdline")
                ? File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ')
                : string.Empty;
            parent = ParentOf(process.Id);
        }
        catch (Exception)
        {
            return DnsSdOrphanVerdict.NotOurServiceType;
        }
        // A process whose command line cannot be read is never taken for ours. On Windows the job
        // object already kills our children with the service, so none is left to sweep there.
        if (!commandLine.Contains(MdnsResolver.ServiceType, StringComparison.OrdinalIgnoreCase))
            return DnsSdOrphanVerdict.NotOurServiceType;
        return parent is { } pid && IsAlive(pid) ? DnsSdOrphanVerdict.ParentAlive : DnsSdOrphanVerdict.OrphanedAndOurs;
    }

    private static int? ParentOf(int pid)
    {
        var stat = $"/proc/{pid}/stat";
        if (!File.Exists(stat))
            return null;
        var fields = File.ReadAllText(stat);
        return int.Parse(fields[(fields.LastIndexOf(')') + 2)..].Split(' ')[1]);
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && pid > 1;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
