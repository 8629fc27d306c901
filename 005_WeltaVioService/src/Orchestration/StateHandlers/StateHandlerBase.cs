using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Base class for state handlers with common logging behavior.
/// Extends ComponentBase and implements IStateHandler.
/// </summary>
public abstract class StateHandlerBase : ComponentBase, IStateHandler
{
    /// <summary>
    /// Handles the state for the given device.
    /// </summary>
    /// <param name="context">The device context.</param>
    /// <param name="stateManager">The state manager (for firing transitions if needed).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task representing the async operation.</returns>
    public abstract Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken);

    /// <summary>
    /// Initializes a new instance of the <see cref="StateHandlerBase"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="componentName">The component name for structured logging (e.g., "Processing", "Paused", "Rejected").</param>
    protected StateHandlerBase(ILogger logger, string componentName)
        : base(logger, componentName)
    {
    }

    /// <summary>
    /// Builds a qualified sub-phase name by joining a parent phase scope with a child
    /// sub-phase name using '/'. For example, scope "Chat" and sub-phase "ChatData" produce
    /// "Chat/ChatData" — the same format as QualifyPhaseTimings at the persistence boundary.
    /// </summary>
    protected static string QualifySubPhase(string scope, string subPhaseName) => $"{scope}/{subPhaseName}";

    /// <summary>
    /// Enters a named sub-phase within the current parent phase. Qualifies the sub-phase
    /// name with the parent scope and delegates to StateTimingsTracker.OnSubPhaseEntered()
    /// on the device context. The tracker is synchronous (in-memory dict operation), so
    /// this method does NOT require a CancellationToken.
    /// </summary>
    /// <param name="context">The device context for the current backup.</param>
    /// <param name="scope">The parent phase name (e.g., "Chat", "Export", "Attachment").</param>
    /// <param name="subPhaseName">The child sub-phase name (e.g., "ChatData", "ExportGenerating").</param>
    protected static void EnterSubPhase(DeviceContext context, string scope, string subPhaseName)
    {
        // Timing starts from UTC now on every entry; the qualified name keys the tracker's
        // accumulator.
        context.StateTimings.OnSubPhaseEntered(QualifySubPhase(scope, subPhaseName), DateTime.UtcNow);
    }

    /// <summary>
    /// Records row-processing count for a qualified sub-phase. Callable from within
    /// sub-phase sections to attribute row work to the current sub-phase accumulator.
    /// </summary>
    /// <param name="context">The device context for the current backup.</param>
    /// <param name="scope">The parent phase name (e.g., "Chat").</param>
    /// <param name="subPhaseName">The child sub-phase name (e.g., "ChatData").</param>
    /// <param name="rows">Number of rows processed.</param>
    protected static void RecordSubPhaseRows(DeviceContext context, string scope, string subPhaseName, long rows)
    {
        // The scope and sub-phase must match the names passed to EnterSubPhase, or rows go to a
        // different accumulator.
        context.StateTimings.RecordSubPhaseRows(QualifySubPhase(scope, subPhaseName), rows);
    }
}
