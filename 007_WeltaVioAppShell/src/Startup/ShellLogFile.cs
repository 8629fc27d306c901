using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Resolves the Shell's diagnostic log file inside the data directory's Logs folder.
/// </summary>
internal static class ShellLogFile
{
    internal const string FileName = "shell.log";
    private const string LogsDirectoryName = "Logs";

    /// <summary>
    /// The Logs folder path comes from the data directory helper; the file name is appended here.
    /// </summary>
    internal static string Resolve()
        => Path.Combine(WeltaVioPaths.DataFile(LogsDirectoryName), FileName);
}
