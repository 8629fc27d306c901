using WeltaVio.Core.Constants;

namespace WeltaVio.Service.Licensing;

/// <summary>
/// Configuration options for <see cref="LicenseRefreshTimer"/>.
/// Bind to the <c>LicenseRefresh</c> configuration section.
/// </summary>
/// <remarks>
/// Design contract (per Licensing.Design.Manifest.md §9):
/// - Provider branch is SignedBlob; machine license is refreshed via POST/GET to the License Provider
/// </remarks>
public class LicenseRefreshTimerOptions
{
    /// <summary>
    /// Configuration section name used by the host application when binding options.
    /// </summary>
    public const string SectionName = "LicenseRefresh";

    /// <summary>
    /// Refresh interval in hours. Default: 24 hours.
    /// A ±10% jitter is applied at timer start to avoid thundering-herd on aggregate load.
    /// </summary>
    public int IntervalHours { get; set; } = 24;

    /// <summary>
    /// GET endpoint URL for pulling the signed machine-license blob from the License Provider.
    /// Defaults to the endpoint resolved for the current environment.
    /// </summary>
    public string LicenseEndpointUrl { get; set; } = WeltavioUrls.Resolve().LicenseEndpoint;

    /// <summary>
    /// POST endpoint URL for redeeming a one-time license key and receiving a signed entitlement token.
    /// Defaults to the endpoint resolved for the current environment.
    /// </summary>
    public string RedeemEndpointUrl { get; set; } = WeltavioUrls.Resolve().RedeemEndpoint;

    /// <summary>
    /// HTTP request timeout in seconds. When the timeout is exceeded the timer retains the
    /// cached license and logs a warning — it does not crash. Default: 30 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
