namespace WeltaVio.Core.Licensing;

/// <summary>
/// One place a license token can come from — the local file, the OS credential store, or a future web-activation authority. The file and register sources co-drive transport; this interface is named by role accordingly.
/// </summary>
public interface ILicenseSource
{
    /// <summary>
    /// Returns this source's current entitlement, or <c>null</c> when the source holds no token. A non-null result is still not proof — the aggregator verifies it before trusting it.
    /// </summary>
    LicenseEntitlement? TryGetEntitlement();
}
