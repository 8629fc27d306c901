using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models.Export;
namespace WeltaVio.Core.Interfaces.Export;

/// <summary>
/// Asks whether the active license allows running an export.
/// </summary>
public interface IExportEntitlement
{
    /// <returns>True when the active license allows exporting <paramref name="request"/>.</returns>
    Task<bool> IsExportAllowedAsync(ExportRequest request, CancellationToken cancellationToken = default);

    /// <returns>True when the active license allows any export at all.</returns>
    Task<bool> IsAnyExportAllowedAsync(CancellationToken cancellationToken = default);
}
