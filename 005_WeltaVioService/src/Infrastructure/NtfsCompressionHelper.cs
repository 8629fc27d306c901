using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Marks a folder NTFS-compressed (Windows <c>compact /c</c>), so files written into it afterwards are
/// stored compressed. Other systems have no per-folder compression flag: nothing is done there.
/// </summary>
public static class NtfsCompressionHelper
{
    public static void ApplyCompression(string directory, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogDebug("Folder compression is NTFS-only; leaving {Path} as is", directory);
            return;
        }

        try
        {
            var start = new ProcessStartInfo("compact.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (var arg in new[] { "/c", "/q", "/i", directory })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                logger.LogWarning("compact /c exited {ExitCode} for {Path}", process.ExitCode, directory);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            logger.LogWarning(ex, "Could not compress {Path}", directory);
        }
    }
}
