namespace WeltaVio.Core.Constants;

/// <summary>
/// Microsoft Store identifiers for WeltaVio.
///
/// <para><b>StoreId</b> (<c>9NS6F9VGR68T</c>): external storefront identifier in the
/// <c>apps.microsoft.com/detail/{storeId}</c> URL and the
/// <c>ms-windows-store://pdp/?productid={storeId}</c> protocol link. PARTNER CENTER KEEPS
/// THIS ID INDEFINITELY ACROSS RENAMES — it is the canonical way to reference the listing
/// from external surfaces. DO NOT change.</para>
///
/// <para><b>PackageFamilyName</b> (<c>SelnotoLLC.WeltaVio_w5pm2qb5y6ztr</c>): immutable hash
/// Microsoft allocates from <see cref="Payload.Manifest.WindowsManifest.PackageName"/> in
/// <c>Package.appxmanifest</c>. The publisher-hash suffix (<c>w5pm2qb5y6ztr</c>) is what makes
/// the Family Name globally unique. <b>DO NOT change</b> the publisher-side identity in
/// <c>WeltaVio.Packaging/Package.appxmanifest</c> — that's the immutable signature
/// invariant; any change produces a NEW Family Name with a NEW storefront ID.</para>
///
/// <para>The asymmetry between the two means: cosmetic rename (Partner Center "Listing
/// info" DisplayName + per-locale Description) keeps StoreId — the advertised literal
/// <c>apps.microsoft.com/detail/{storeId}</c> URL stays valid indefinitely and
/// inbound links keep resolving. Manifest/code rename would change the Family Name
/// and void all immutable signatures, requiring BOTH a full Partner Center version
/// bump AND a new StoreId — which is what the deferred Part 2 of #2530 explicitly
/// rules out of scope.</para>
/// </summary>
public static class MicrosoftStoreConstants
{
    /// <summary>
    /// External storefront identifier (Partner Center Product ID). Persistent across renames.
    /// </summary>
    public const string StoreId = "9NS6F9VGR68T";

    /// <summary>
    /// Immutable MSIX <c>Package.Identity.Name</c>-derived hash used for cryptographic
    /// signature verification in MSIX Signing Policies. Mirrors the value in
    /// <c>WeltaVio.Packaging/Install/SigningPolicy/WindowsNonConsumerSigningPolicy-*.xml</c>.
    /// </summary>
    public const string PackageFamilyName = "SelnotoLLC.WeltaVio_w5pm2qb5y6ztr";

    /// <summary>
    /// Canonical listing URL with the StoreId segment-encoded. Used by the
    /// <c>UpdateChannel.aspx</c> page's "Open My Microsoft Store" peer link, the
    /// <c>CheckForUpdates</c> reference channel, and the Welcome experience's
    /// first-run storefront link.
    /// </summary>
    public const string ListingUrl = $"https://apps.microsoft.com/detail/{StoreId}";

    /// <summary>
    /// <c>ms-windows-store://</c> protocol link that hands off to the local Microsoft
    /// Store desktop client — cross-machine deep-linking into the local StoreId.
    /// </summary>
    public const string ProtocolLink = $"ms-windows-store://pdp/?productid={StoreId}";
}
