using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Redeems a licence token with the service.
/// </summary>
[MessageContract(ResponseType = typeof(RedeemLicenseResponse), Version = "1.0.0")]
public class RedeemLicenseRequest : RequestBase
{
    /// <summary>
    /// Empty by default; an empty token is passed on as it is.
    /// </summary>
    public string Token { get; set; } = string.Empty;
}

public class RedeemLicenseResponse : ResponseBase
{
}
