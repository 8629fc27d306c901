using Microsoft.Data.Sqlite;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Validates the completeness of an extraction.
/// </summary>
public interface IExtractionValidator
{
    /// <param name="device">Used to look up chat identifier for accurate incomplete chat logging</param>
    /// <param name="WeltaVioDb">Required for chat identifier lookup</param>
    Task<ExtractionValidationResult> ValidateExtractionAsync(
        Device device,
        SqliteConnection WeltaVioDb,
        CancellationToken cancellationToken);
}
