/*
 * Writes an extraction report from a device context, asynchronously and cancellably.
 */
namespace WeltaVio.Service.Orchestration.StateHandlers;

public interface IExtractionReportWriter
{
    Task WriteReportAsync(DeviceContext context, CancellationToken cancellationToken);
}
