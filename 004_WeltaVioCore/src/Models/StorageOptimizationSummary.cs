using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Models;

/// <summary>
/// Storage optimization summary.
/// </summary>
/// <param name="MidBackupBytesSaved">Bytes reclaimed by mid-backup stubbing.</param>
/// <param name="MidBackupFilesStubbed">File count for <paramref name="MidBackupBytesSaved"/>.</param>
/// <param name="SweepBytesSaved">Bytes reclaimed by the device-absent sweep (zero when sweep is skipped).</param>
/// <param name="SweepFilesStubbed">File count for <paramref name="SweepBytesSaved"/>.</param>
/// <param name="UnoptimizedSizeBytes">Pre-optimization size on disk.</param>
/// <param name="ActualSizeBytes">Post-optimization size on disk.</param>
/// <param name="DomainBreakdown">Per-domain savings, keyed by domain key.</param>
public sealed record StorageOptimizationSummary(
	long MidBackupBytesSaved,
	int MidBackupFilesStubbed,
	long SweepBytesSaved,
	int SweepFilesStubbed,
	long UnoptimizedSizeBytes,
	long ActualSizeBytes,
	IReadOnlyDictionary<string, DomainSavings> DomainBreakdown)
{
	/// <summary>Combined file count = mid_backup + sweep.</summary>
	public int TotalFilesStubbed => MidBackupFilesStubbed + SweepFilesStubbed;

	/// <summary>Byte savings = unoptimized size - actual size.</summary>
	public long BytesSaved => UnoptimizedSizeBytes - ActualSizeBytes;
}
