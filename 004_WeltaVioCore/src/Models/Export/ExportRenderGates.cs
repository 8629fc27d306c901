namespace WeltaVio.Core.Models.Export;

/// <summary>
/// Chain-of-custody render gates. Each gate independently decides whether its artifact is produced.
/// </summary>
public readonly record struct ExportRenderGates
{
    /// <summary>
    /// Every gate defaults to false, so a struct left at its default is the same as AllDisabled.
    /// </summary>
    public bool BatesNumberingEnabled { get; init; }
    public bool Sha256ManifestEnabled { get; init; }
    public bool AffidavitCoverPageEnabled { get; init; }
    public bool MetadataCsvEnabled { get; init; }
    public bool FullResAttachmentBundleEnabled { get; init; }
    public bool PdfArchivalFormatEnabled { get; init; }
    public bool BindMatterMetadataEnabled { get; init; }

    /// <summary>
    /// True when any chain-of-custody artifact will be produced for this export.
    /// </summary>
    public bool IncludesLegalArtifacts =>
        BatesNumberingEnabled ||
        Sha256ManifestEnabled ||
        AffidavitCoverPageEnabled ||
        MetadataCsvEnabled ||
        FullResAttachmentBundleEnabled ||
        PdfArchivalFormatEnabled ||
        BindMatterMetadataEnabled;

    /// <summary>
    /// Every gate on.
    /// </summary>
    public static ExportRenderGates AllEnabled { get; } = new()
    {
        BatesNumberingEnabled = true,
        Sha256ManifestEnabled = true,
        AffidavitCoverPageEnabled = true,
        MetadataCsvEnabled = true,
        FullResAttachmentBundleEnabled = true,
        PdfArchivalFormatEnabled = true,
        BindMatterMetadataEnabled = true,
    };

    /// <summary>
    /// Every gate off — plain conversation export, no chain-of-custody artifacts.
    /// </summary>
    public static ExportRenderGates AllDisabled => default;
}
