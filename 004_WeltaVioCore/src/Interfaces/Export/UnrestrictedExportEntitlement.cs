using WeltaVio.Core.Models.Export;

namespace WeltaVio.Core.Interfaces.Export;

/// <summary>
/// The documented no-op default: allows every export. Sits alongside
/// <c>UnrestrictedLicenseAuthority</c>; swapped out once the entitlement
/// backend lands.
/// </summary>
public sealed class UnrestrictedExportEntitlement : IExportEntitlement
{
    /// <summary>
    /// Returns true for every request without inspecting it, so nothing is ever denied by this
    /// implementation.
    /// </summary>
    public Task<bool> IsExportAllowedAsync(
        ExportRequest request,
        CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Also always true, so the export review gate never blocks opening.
    /// </summary>
    public Task<bool> IsAnyExportAllowedAsync(
        CancellationToken cancellationToken = default) => Task.FromResult(true);
}
