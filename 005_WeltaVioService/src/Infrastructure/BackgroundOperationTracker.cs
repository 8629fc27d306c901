/*
 * Attaches a continuation to a fire-and-forget task that logs any exception it faults with, tagged
 * with the caller's operation name.
 */
namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Logs exceptions from fire-and-forget background operations so they are never lost unobserved.
/// </summary>
public sealed class BackgroundOperationTracker
{
    private readonly ILogger<BackgroundOperationTracker> _logger;

    public BackgroundOperationTracker(ILogger<BackgroundOperationTracker> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Track(Task task, string operationName)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Track returns at once; OnlyOnFaulted runs this logging only when the task faults.
        task.ContinueWith(t =>
        {
            // Reading t.Exception marks the fault as observed.
            if (t.IsFaulted && t.Exception is { } exception)
            {
                _logger.LogError(exception, "Unobserved exception in background operation '{OperationName}'", operationName);
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
