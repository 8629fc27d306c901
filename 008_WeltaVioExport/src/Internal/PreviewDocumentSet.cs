/*
 * Holds a preview's optional affidavit, certification and manifest pages, each null when absent.
 */
using WeltaVio.Export.Documents;

namespace WeltaVio.Export.Internal;

internal sealed record PreviewDocumentSet(
    AffidavitCoverPageDocument? Affidavit,
    CertificationPageDocument? Certification,
    ManifestPageDocument? ManifestPage)
{
    /// <summary>
    /// Counts one page for each present affidavit or certification, so having both gives 2; the
    /// manifest page is never counted.
    /// </summary>
    internal int FrontMatterPageCount => (Affidavit is not null ? 1 : 0) + (Certification is not null ? 1 : 0);
}
