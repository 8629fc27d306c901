using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Front-matter page planning lifted out of
/// <see cref="PdfExportEngine.ExportAsync"/>.
/// Computes <see cref="PageCount"/> (how many leading pages the body's
/// '<c>Page X of Y</c>' counter needs to skip past) from
/// <see cref="ExportRequest.Template"/>'s manifest mode and affidavit
/// cover-page toggle.
///
/// Kept internal so unit tests can exercise the page-count semantics
/// directly without spinning up a full
/// <see cref="PdfExportEngine"/>. A second overlay leaf
/// (CertificationPageDocument) sits alongside the
/// affidavit; both fire under the same gate.
/// </summary>
internal readonly record struct FrontMatterPlan(bool IncludeAffidavit, bool IncludeCertification)
{
    /// <summary>
    /// Computes which leading-page overlays will be rendered for the
    /// supplied <see cref="ExportRequest"/>. Affidavit gated on
    /// <c>ManifestMode != Off AND Template.IncludeAffidavitCoverPage</c>;
    /// certification mirrors exactly. Wired to the same feature flag
    /// because the prosecutor/defence cert block is the same kind of
    /// prefatory chain-of-custody document the affidavit carries.
    /// </summary>
    internal static FrontMatterPlan From(ExportRequest request)
    {
        // Both front-matter pages depend on the same condition, so the page count is always 0 or
        // 2.
        bool enabled = request.Template.ManifestMode != ManifestMode.None
                       && request.Template.IncludeAffidavitCoverPage;
        return new FrontMatterPlan(IncludeAffidavit: enabled, IncludeCertification: enabled);
    }

    internal int PageCount
        => (IncludeAffidavit ? 1 : 0) + (IncludeCertification ? 1 : 0);

    /// <summary>
    /// True exactly when either overlay page is rendered.
    /// </summary>
    internal bool Any => PageCount > 0;
}
