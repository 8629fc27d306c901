using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Service.Export;

/// <summary>
/// Resolves the server-authoritative effective render gates for an export request.
/// Clients submit optimistic gate values, but gated encodings are only applied
/// when the LEP entitlement is unlocked.
/// </summary>
public static class ExportGatePolicy
{
    /// <summary>
    /// Applies the LEP unlock to a client hint set.
    /// When the entitlement is absent, all gated encodings are forced off regardless
    /// of what the client requested.
    /// </summary>
    public static ExportRenderGates ResolveEffectiveGates(
        ExportRenderGates clientHint,
        IEntitlementService entitlements)
    {
        // The unlock is read once, so every gate in a single result reflects the same entitlement
        // state.
        var unlocked = entitlements.LepUnlocked;
        return new ExportRenderGates
        {
            BatesNumberingEnabled       = clientHint.BatesNumberingEnabled       && unlocked,
            PdfArchivalFormatEnabled    = clientHint.PdfArchivalFormatEnabled    && unlocked,
            Sha256ManifestEnabled       = clientHint.Sha256ManifestEnabled       && unlocked,
            MetadataCsvEnabled          = clientHint.MetadataCsvEnabled          && unlocked,
            AffidavitCoverPageEnabled   = clientHint.AffidavitCoverPageEnabled   && unlocked,
            BindMatterMetadataEnabled   = clientHint.BindMatterMetadataEnabled   && unlocked,
            FullResAttachmentBundleEnabled = clientHint.FullResAttachmentBundleEnabled && unlocked,
        };
    }
}
