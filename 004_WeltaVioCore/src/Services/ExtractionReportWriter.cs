/*
 * Serializes an extraction report as indented camelCase JSON into the reports folder of the UDID
 * carried by the report, and returns the path it wrote. The resolver validates that UDID and
 * creates the folders if needed. Any failure is logged against the device and rethrown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Services;

// Purpose: Write extraction reports to device-isolated paths via IDevicePathResolver.
public class ExtractionReportWriter : ComponentBase
{
    /// <summary>
    /// One static options instance is reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IDevicePathResolver _pathResolver;

    public ExtractionReportWriter(
        IDevicePathResolver pathResolver,
        ILogger<ExtractionReportWriter> logger)
        : base(logger, @"ReportWriter")
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    /// <summary>
    /// Writes an extraction report to the device's Reports directory.
    /// Path is resolved via IDevicePathResolver - NEVER hardcoded.
    /// </summary>
    public virtual async Task<string> WriteReportAsync(MessageExtractionReport report, Device device)
    {
        if (report == null) throw new ArgumentNullException(nameof(report));
        if (device is null) throw new ArgumentNullException(nameof(device));

        try
        {
            // The folder is chosen by report.DeviceUdid. The device argument is used only for
            // logging.
            var reportsDir = _pathResolver.GetReportsPath(report.DeviceUdid);
            // The name has second precision and uses StartedAt as given, with no time-zone
            // conversion. Two reports started in the same second get the same file name, and
            // WriteAllTextAsync overwrites the earlier file.
            var timestamp = report.StartedAt.ToString(@"yyyyMMdd-HHmmss");
            var fileName = $@"extraction-{timestamp}.json";
            var reportPath = Path.Combine(reportsDir, fileName);

            var json = JsonSerializer.Serialize(report, JsonOptions);
            await File.WriteAllTextAsync(reportPath, json);

            LogInfo(device, "Extraction report written to {ReportPath}", reportPath);
            return reportPath;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to write extraction report");
            // A bare throw keeps the original exception and stack trace after logging.
            throw;
        }
    }
}
