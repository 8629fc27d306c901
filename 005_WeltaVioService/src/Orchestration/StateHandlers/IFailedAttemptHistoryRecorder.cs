/*
 * Records unsuccessful attempts for a device context, keeping cancellations apart from failures
 * that carry an error message.
 */
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

public interface IFailedAttemptHistoryRecorder
{
    void RecordCancelledAttempt(DeviceContext context);
    void RecordFailedAttempt(DeviceContext context, string errorMessage);
}
