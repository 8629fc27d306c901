/*
 * Manifest choices; Sha256 and Sidecar equal ManifestWithHashes, NoManifest equals None.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ManifestMode
{
    None,
    Manifest,
    ManifestWithHashes,
    NoManifest = None, ManifestOnly = Manifest, Sha256 = ManifestWithHashes, Sidecar = ManifestWithHashes
}
