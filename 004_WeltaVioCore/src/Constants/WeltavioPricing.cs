namespace WeltaVio.Core.Constants;

/// <summary>
/// Public WeltaVio Pro tier prices. Single source of truth for every price-render surface so
/// the "$4.99/mo" / "$149/yr" literals cannot drift across views and the restore dialog.
/// Values are the unencoded display strings; a payment-provider URL uses
/// <c>WeltaVioUrls.EncodeProductId</c> (or a URL-safe SKU id) rather than these tokens directly.
/// </summary>
public static class WeltavioPricing
{
    /// <summary>Shown on the Complete SKU price card.</summary>
    public const string CompleteMonthly = "$4.99/mo";

    /// <summary>Shown on the Legal Export Pack SKU price card.</summary>
    public const string LegalExportPack = "$149/yr";
}
