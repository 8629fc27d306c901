namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Pins the Authenticode publisher an installer download must carry before the Updater runs it.
/// </summary>
internal static class UpdaterPublisherIdentity
{
    /// <summary>
    /// Dev signs with a self-signed cert (subject == issuer) whose thumbprint is machine-specific, so pin on subject CN instead.
    /// </summary>
    public const string DevSubjectCommonName = "CN=WeltaVio Dev";

    /// <summary>
    /// Prod signing cert thumbprint.
    /// </summary>
    public const string ProdThumbprint = "E780D932FA62E44CA4E77C098BBD33338C97B08B";
}
