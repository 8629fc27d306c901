using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.Service.Diagnostics;

/// <summary>
/// Seam over the daemon-side client error log.
/// </summary>
public interface IClientErrorLogWriter
{
    /// <summary>
    /// Returns a string describing the written entry.
    /// </summary>
    string Write(ReportClientErrorRequest report);
}
