namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Redeems an activation token against the loopback activation endpoint. A failure is reported as a
/// value rather than thrown; a transport fault may be thrown and is treated as a recoverable failure.
/// </summary>
internal interface IActivationRedeemClient
{
    /// <summary>
    /// Callers treat exceptions as recoverable, so implementations should throw only for transport
    /// faults and return rejections as outcomes.
    /// </summary>
    Task<RedeemOutcome> RedeemAsync(string token, CancellationToken cancellationToken);
}

/// <summary>The result of one redemption call, mirroring <c>RedeemLicenseResponse</c>.</summary>
internal sealed record RedeemOutcome(bool Success, string? ErrorCode, string? ErrorMessage);
