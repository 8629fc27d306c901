using WeltaVio.Core.Models;

namespace WeltaVio.Service.Export;

/// <summary>
/// Complete, Failed and Cancelled are end states. Pending and Running are not.
/// </summary>
public enum ExportJobStatus
{
    Pending,
    Running,
    Complete,
    Failed,
    Cancelled,

    /// <summary>The name the job registry uses for a job not started yet.</summary>
    Queued = Pending
}
