namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Client-owned redemption seam. Isolates the client HTTP cookie path from
/// shell startup logic.
/// </summary>
internal interface IActivationRedeemClient
{
    /// <summary>
    /// The token is sent for redemption and the result is reported as a RedeemOutcome.
    /// </summary>
    Task<RedeemOutcome> RedeemAsync(string token, CancellationToken cancellationToken);
}
