using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// A random identifier made on first use and kept in <c>install-id</c> in the data folder, so it stays the
/// same across restarts and says nothing about the device or user. When the file cannot be read or
/// written, the identifier lives for this process only.
/// </summary>
public sealed class InstallIdProvider(ILogger<InstallIdProvider> logger) : IInstallIdProvider
{
    private readonly Lazy<string> _installId = new(() => LoadOrCreate(WeltaVioPaths.DataFile("install-id"), logger));

    public string GetInstallId() => _installId.Value;

    internal static string LoadOrCreate(string path, ILogger logger)
    {
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
                return existing.ToString("N");

            var created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Install id file {Path} unavailable; using a per-process id", path);
            return Guid.NewGuid().ToString("N");
        }
    }
}
