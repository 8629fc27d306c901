using WeltaVio.Core.Models.Export;

namespace WeltaVio.Core.Interfaces.Export;

/// <summary>
/// Per-export license entitlement check (LIF-09, DES-10 §8.9). A documented,
/// no-op seam: <see cref="ExportService"/> calls it; the entitlement backend
/// is deferred. Distinct from <c>ILicenseAuthority</c>, which governs product
/// activation, not per-export review.
/// </summary>
public interface IExportEntitlement
{
    /// <summary>True if exporting <paramref name="request"/> is allowed.</summary>
    Task<bool> IsExportAllowedAsync(ExportRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gate-level check (DES-10 §7.6 NET-006): true if an export review may be
    /// *opened* at all. Evaluated before any selection exists, so—
    /// unlike <see cref="IsExportAllowedAsync"/>—
    /// it cannot take an <see cref="ExportRequest"/>.
    /// </summary>
    Task<bool> IsAnyExportAllowedAsync(CancellationToken cancellationToken = default);
}
