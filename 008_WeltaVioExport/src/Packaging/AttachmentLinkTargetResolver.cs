using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// Maps PDF attachment link targets to attachment identifiers for the exported media.
/// Returns an empty map when full-res attachments are not included.
/// </summary>
public static class AttachmentLinkTargetResolver
{
    /// <summary>
    /// Returns the link-target map for every exportable full-res attachment. Keys are
    /// compared OrdinalIgnoreCase.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resolve(ExportRequest request)
    {
        // Gating runs first, so the include flag is read from the gated template, not the request
        // as given.
        ExportRequest gated = RenderPlan.ExportRequestGating.Apply(request);
        if (!gated.Template.IncludeFullResAttachments)
        {
            // The empty map still uses OrdinalIgnoreCase, so lookups behave the same either way.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Only attachments whose messages pass the export filter get link targets.
        return MediaFileNamer.MapTargetsToAttachmentIds(
            ExportAttachmentFilter.ApplyMessageFilter(gated));
    }
}
