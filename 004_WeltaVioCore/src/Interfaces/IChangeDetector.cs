/*
 * AnalyzeChangesAsync returns an ExtractionDecision for a device's backup path;
 * UpdateMetadataAsync writes ExtractionMetadata per device and GetMetadataAsync reads it back,
 * possibly as null.
 */
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IChangeDetector
{

    Task<ExtractionDecision> AnalyzeChangesAsync(Device device, string backupPath, CancellationToken cancellationToken = default);

    Task UpdateMetadataAsync(Device device, ExtractionMetadata metadata, CancellationToken cancellationToken = default);

    Task<ExtractionMetadata?> GetMetadataAsync(Device device, CancellationToken cancellationToken = default);
}
