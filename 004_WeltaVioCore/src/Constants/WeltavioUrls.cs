/*
 * Gathers the app's web origins into two immutable WeltavioEnvironmentUrls records, one per
 * environment. Each record is built once from private constants when the class is first used.
 * Callers read addresses through the record's named properties, not through the constants. Adding
 * an address therefore means adding a constant to each group, a parameter to the record, and an
 * argument to both initializers.
 */
namespace WeltaVio.Core.Constants;

/// <summary>
/// Single source of truth for the web origins the app uses. Each environment's URLs are kept
/// together in one <see cref="WeltavioEnvironmentUrls"/> set.
///
/// The app ships Prod-only: <c>Resolve</c> always returns the Prod set and <c>IsDev</c> always
/// returns false, whatever <c>env</c> is passed. The Dev values remain for a future dev
/// distribution.
/// </summary>
public static class WeltavioUrls
{
    /// <summary>
    /// These constants feed only ProdUrls.
    /// </summary>
    private const string ProdPricing = "https://vendor.example/pricing";
    private const string ProdPortal = "https://vendor.example/portal";
    private const string ProdLicenseEndpoint = "https://api.vendor.example/license/latest";
    private const string ProdRedeemEndpoint = "https://api.vendor.example/v1/license/redeem";
    private const string ProdLepInfo = "https://vendor-app.example/legal-export-pack";
    private const string ProdPaymentLinksEndpoint = "https://api.vendor.example/v1/payment-links";
    private const string ProdConnect = "https://vendor.example/support/connecting-your-iphone";
    private const string ProdSupport = "https://vendor.example/support";

    /// <summary>
    /// DevUrls is public, so these values are still readable directly through that field.
    /// </summary>
    private const string DevPricing = "https://dev.vendor.example/pricing";
    private const string DevPortal = "https://dev.vendor.example/portal";
    private const string DevLicenseEndpoint = "https://api.dev.vendor.example/license/latest";
    private const string DevRedeemEndpoint = "https://api.dev.vendor.example/v1/license/redeem";
    private const string DevLepInfo = "https://dev.vendor.example/legal-export-pack";
    private const string DevPaymentLinksEndpoint = "https://api.dev.vendor.example/v1/payment-links";
    private const string DevConnect = "https://dev.vendor.example/support/connecting-your-iphone";
    private const string DevSupport = "https://dev.vendor.example/support";

    /// <summary>
    /// Named arguments bind to the record's parameters by name, so renaming a parameter breaks
    /// these initializers at compile time.
    /// </summary>
    public static readonly WeltavioEnvironmentUrls ProdUrls = new(
        Pricing: ProdPricing,
        Portal: ProdPortal,
        LicenseEndpoint: ProdLicenseEndpoint,
        RedeemEndpoint: ProdRedeemEndpoint,
        LepInfo: ProdLepInfo,
        PaymentLinksEndpoint: ProdPaymentLinksEndpoint,
        Connect: ProdConnect,
        Support: ProdSupport);

    public static readonly WeltavioEnvironmentUrls DevUrls = new(
        Pricing: DevPricing,
        Portal: DevPortal,
        LicenseEndpoint: DevLicenseEndpoint,
        RedeemEndpoint: DevRedeemEndpoint,
        LepInfo: DevLepInfo,
        PaymentLinksEndpoint: DevPaymentLinksEndpoint,
        Connect: DevConnect,
        Support: DevSupport);

    /// <summary>
    /// Returns the shared ProdUrls instance itself, and its init-only properties cannot be
    /// reassigned by callers.
    /// </summary>
    public static WeltavioEnvironmentUrls Resolve(string env = null)
        => ProdUrls;

    public static bool IsDev(string env = null) => false;
}

/// <summary>
/// As a record, two sets holding the same eight strings compare equal.
/// </summary>
public sealed record WeltavioEnvironmentUrls(
    string Pricing,
    string Portal,
    string LicenseEndpoint,
    string RedeemEndpoint,
    string LepInfo,
    string PaymentLinksEndpoint,
    string Connect,
    string Support);
