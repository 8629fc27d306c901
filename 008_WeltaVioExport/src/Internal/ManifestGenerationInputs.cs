/*
 * Groups the export request, two PDF paths, content chunks, page total, a byte-array cache keyed
 * by string, licensee name and progress reporter into one immutable record.
 */
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Documents;

namespace WeltaVio.Export.Internal;

internal sealed record ManifestGenerationInputs(
    ExportRequest Request,
    string PdfPath,
    string FinalPdfPath,
    IReadOnlyList<ConversationDocument> ContentChunks,
    int TotalPages,
    IReadOnlyDictionary<string, byte[]> DerivativeCache,
    string LicenseeName,
    IProgress<ExportProgress> Progress);
