/*
 * Works out where export files go on disk and what file name and content type the download gets.
 * EnsureJobDirectory creates a per-device, per-job folder under the reports root, and
 * BuildOutputPath places the output file inside it. Every path piece passes through Sanitize.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Service.Export;

/// <summary>Resolves the server filesystem path for GUI export output.</summary>
public sealed class ExportOutputPathResolver
{
    private const string ExportsSubfolder = "exports";
    private const string ReportsSubfolder = "Reports";

    private readonly StorageConfiguration _storage;

    public ExportOutputPathResolver(StorageConfiguration storage)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public string EnsureJobDirectory(string deviceUdid, string exportId)
    {
        // A blank configured reports path falls back to a Reports folder under
        // WeltaVioPaths.DataFile(). For example, device "A/B" and job "42" give
        // root/exports/A_B/42.
        var root = string.IsNullOrWhiteSpace(_storage.Reports)
            ? Path.Combine(WeltaVioPaths.DataFile(), ReportsSubfolder)
            : _storage.Reports;
        var baseDir = Path.Combine(root, ExportsSubfolder, Sanitize(deviceUdid), Sanitize(exportId));
        Directory.CreateDirectory(baseDir);
        return baseDir;
    }

    public string BuildOutputPath(string jobDirectory, string baseFileName, ExportOutputMode outputMode)
    {
        var safeBase = Sanitize(string.IsNullOrWhiteSpace(baseFileName) ? "export" : baseFileName);
        return outputMode switch
        {
            ExportOutputMode.Zip => Path.Combine(jobDirectory, safeBase + ".zip"),
            ExportOutputMode.Folder => Path.Combine(jobDirectory, safeBase, safeBase + ".pdf"),
            _ => Path.Combine(jobDirectory, safeBase + ".pdf"),
        };
    }

    public static string ContentTypeFor(ExportOutputMode outputMode) =>
        outputMode == default(ExportOutputMode) ? "application/pdf" : "application/zip";

    public static string SuggestedFileNameFor(string baseName, ExportOutputMode outputMode)
    {
        var safeBase = Sanitize(string.IsNullOrWhiteSpace(baseName) ? "export" : baseName);
        return outputMode == default(ExportOutputMode) ? safeBase + ".pdf" : safeBase + ".zip";
    }

    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "export";
        }

        // Each character the current platform forbids in file names becomes an underscore. The
        // result is trimmed, and an empty result becomes "export".
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value
            .Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c)
            .ToArray();
        var sanitized = new string(chars).Trim();
        return sanitized.Length == 0 ? "export" : sanitized;
    }
}
