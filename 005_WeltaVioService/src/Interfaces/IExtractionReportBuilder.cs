using WeltaVio.Core.Attributes;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Collects counters and anomalies for one extraction run and produces an <see cref="ExtractionReport"/>.
/// </summary>
public interface IExtractionReportBuilder
{
    /// <summary>
    /// Increment a named counter.
    /// </summary>
    /// <param name="category">Counter key, e.g. ChatsInserted, AttachmentFilesLinked.</param>
    [LogException]
    void IncrementCounter(string category);

    /// <summary>
    /// Append an anomaly record.
    /// </summary>
    /// <param name="type">Anomaly category, e.g. "FtsColumnMissing".</param>
    /// <param name="sampleId">Identifier of the first affected item; empty string when none applies.</param>
    [LogException]
    void AddAnomaly(string type, string sampleId);

    /// <summary>
    /// Return the fully populated report.
    /// </summary>
    [LogException]
    ExtractionReport Build();

    /// <summary>
    /// Serialize the report and write it under the device base path.
    /// </summary>
    [LogException]
    Task SaveAsync(string deviceBasePath);
}
