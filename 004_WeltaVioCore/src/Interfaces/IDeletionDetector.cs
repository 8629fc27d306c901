using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Identifies which items were deleted since the last extraction.
/// </summary>
public interface IDeletionDetector
{
    /// <summary>
    /// Inspects the backup at <paramref name="backupPath"/> and reports the rows that exist in our SQLite mirror but not on the device.
    /// </summary>
    Task<DeletionReport> DetectDeletionsAsync(string backupPath, CancellationToken cancellationToken);
}
