/*
 * Time-estimate display; three aliases map to Remaining, Captured maps to CompletionTime.
 */
namespace WeltaVio.Core.Models;

public enum EtrDisplayMode
{
    Remaining,
    CompletionTime,
    EstimatedTimeRemaining = Remaining, Estimated = Remaining, Captured = CompletionTime
}
