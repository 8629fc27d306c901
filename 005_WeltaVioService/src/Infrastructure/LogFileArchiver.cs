namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Keeps earlier sessions' logs: at start the live log is renamed to <c>&lt;name&gt;_&lt;timestamp&gt;&lt;ext&gt;</c>
/// beside it (the <c>service_*.log</c> archives the support bundle and the device log reader collect), and
/// only the newest archives are kept.
/// </summary>
public static class LogFileArchiver
{
    public static void ArchiveAndPrune(string directory, string fileName, int keep)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var live = Path.Combine(directory, fileName);
        try
        {
            if (File.Exists(live) && new FileInfo(live).Length > 0)
            {
                var stamp = File.GetLastWriteTime(live).ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                var target = Path.Combine(directory, $"{stem}_{stamp}{extension}");
                for (var n = 1; File.Exists(target); n++)
                    target = Path.Combine(directory, $"{stem}_{stamp}_{n}{extension}");
                File.Move(live, target);
            }

            var archives = new DirectoryInfo(directory)
                .EnumerateFiles($"{stem}_*{extension}")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(Math.Max(keep, 0));
            foreach (var old in archives)
                old.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or unwritable log folder must not stop the service; the next start tries again.
            Console.WriteLine($"Warning: could not archive {live}: {ex.Message}");
        }
    }
}
