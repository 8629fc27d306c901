namespace WeltaVio.Core.Licensing;

/// <summary>
/// Collapses the configured entitlement sources into the single effective entitlement the app gates on. A verified paid token answers when present; absent any paid token the effective entitlement is the implicit Free.
/// </summary>
public interface ILicenseAggregator
{
    /// <summary>
    /// Returns the app's effective entitlement across all registered sources. Always returns a definite entitlement, never null — implicit Free when no source holds a verified paid token.
    /// </summary>
    LicenseEntitlement GetEffectiveEntitlement();
}
