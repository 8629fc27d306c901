/*
 * Keeps an in-memory table of export jobs, keyed by ID with ordinal, case-sensitive matching. A
 * job is registered once and then ended by SetComplete, SetFailed or RequestCancel. Each of those
 * three disposes the job's cancellation source. Completion and failure leave an existing Cancelled
 * status in place.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using WeltaVio.Core.Diagnostics;

namespace WeltaVio.Service.Export;

/// <summary>Tracks asynchronous GUI export jobs.</summary>
public sealed class ExportJobRegistry
{
    private readonly ConcurrentDictionary<string, ExportJobState> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Fires when the host begins shutting down; without a lifetime it is CancellationToken.None,
    /// so linking to it adds no extra trigger.
    /// </summary>
    private readonly CancellationToken _applicationStopping;

    public ExportJobRegistry(IHostApplicationLifetime? lifetime = null)
    {
        _applicationStopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
    }

    public bool TryRegister(ExportJobState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A duplicate ID returns false and leaves the state's cancellation source untouched.
        if (!_jobs.TryAdd(state.ExportId, state))
        {
            return false;
        }

        // The job's source is swapped for one linked to host shutdown, so either its own
        // cancellation or host stopping cancels the job. The replaced source is disposed, so
        // callers should take CancellationSource.Token only after registering.
        var previous = state.CancellationSource;
        state.CancellationSource = CancellationTokenSource.CreateLinkedTokenSource(
            previous.Token,
            _applicationStopping);
        previous.Dispose();
        return true;
    }

    /// <summary>
    /// Enumerates a point-in-time snapshot of the jobs, so jobs added or finished during the check
    /// may not be seen.
    /// </summary>
    public bool AnyRunning =>
        _jobs.Values.Any(j => j.Status is ExportJobStatus.Queued or ExportJobStatus.Running);

    public ExportJobState? Get(string exportId)
    {
        if (string.IsNullOrEmpty(exportId))
        {
            return null;
        }

        return _jobs.TryGetValue(exportId, out var state) ? state : null;
    }

    public bool SetComplete(string exportId, string outputPath, ExportResult result)
    {
        if (!_jobs.TryGetValue(exportId, out var state))
        {
            return false;
        }

        state.OutputPath = outputPath;
        state.Result = result;
        if (state.Status != ExportJobStatus.Cancelled)
        {
            state.Status = ExportJobStatus.Complete;
        }

        // Once disposed, a later RequestCancel reaches its ObjectDisposedException branch instead
        // of signalling.
        state.CancellationSource.Dispose();
        return true;
    }

    public bool SetFailed(string exportId, string errorMessage)
    {
        if (!_jobs.TryGetValue(exportId, out var state))
        {
            return false;
        }

        state.ErrorMessage = errorMessage;
        if (state.Status != ExportJobStatus.Cancelled)
        {
            state.Status = ExportJobStatus.Failed;
        }

        state.CancellationSource.Dispose();
        return true;
    }

    public bool RequestCancel(string exportId)
    {
        if (!_jobs.TryGetValue(exportId, out var state))
        {
            return false;
        }

        // Status is set before signalling, so a completion or failure recorded after this point
        // keeps Cancelled.
        state.Status = ExportJobStatus.Cancelled;
        try
        {
            state.CancellationSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Job already finished; keep Cancelled status.
        }

        state.CancellationSource.Dispose();
        return true;
    }
}
