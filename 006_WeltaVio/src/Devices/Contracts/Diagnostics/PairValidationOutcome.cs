namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// ValidationFailed is 0, the default, so an unset outcome means failure. The members follow the
/// order of the two RPC hops: validate, then start the service.
/// </summary>
public enum PairValidationOutcome
{
    /// <summary>
    /// Device had no pair record; <c>ValidatePair</c> returned a
    /// validation failure without ever invoking the service-start
    /// RPC.
    /// </summary>
    ValidationFailed,

    /// <summary>
    /// Full success path: <c>ValidatePair</c> succeeded,
    /// followed by <c>StartService</c> for the wireless-sync
    /// channel. Auto-revalidate succeeded.
    /// </summary>
    ServiceStartOk,

    /// <summary>
    /// <c>ValidatePair</c> succeeded but the<c> StartService</c>
    /// hop was rejected. The device trust remains valid; the
    /// wireless-sync log channel may be unavailable.
    /// </summary>
    ServiceStartRejected,
}
