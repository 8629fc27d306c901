using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Applies a newly
/// computed <see cref="ExportRequest.FrontMatterPageCount"/> to a source
/// request. Internal helper so the apply-or-pass-through decision (avoid
/// the alloc when our value matches what the caller already supplied) is
/// testable without spinning up a full
/// <see cref="PdfExportEngine"/>.
/// </summary>
internal static class FrontMatterPageBudget
{
    internal static ExportRequest Apply(ExportRequest source, int frontMatterPageCount)
    {
        // Returns the same instance when nothing changes, so callers can compare by reference to
        // see whether an update happened.
        if (frontMatterPageCount == source.FrontMatterPageCount)
            return source;

        // Every property must be copied here by hand; a property added to ExportRequest and missed
        // here would silently revert to its default.
        return new ExportRequest
        {
            Template = source.Template,
            Chat = source.Chat,
            Messages = source.Messages,
            Attachments = source.Attachments,
            ContactsById = source.ContactsById,
            LinkPreviewThumbnailPaths = source.LinkPreviewThumbnailPaths,
            OutputPath = source.OutputPath,
            DeviceProvenance = source.DeviceProvenance,
            BatesStartNumberOverride = source.BatesStartNumberOverride,
            // Our front-matter page is emitted — bump the body fixture
            // counter so '<c>Page X of Y</c>' lines on the body pages
            // read '<c>Page 1 of N</c>' instead of '<c>Page 0 of N</c>'.
            // Default 0 keeps existing fixtures unaffected.
            FrontMatterPageCount = frontMatterPageCount,
            FilterFrom = source.FilterFrom,
            FilterTo = source.FilterTo,
            EntitlementCutoff = source.EntitlementCutoff,
            WithheldMessageCount = source.WithheldMessageCount,
            PackageInArchive = source.PackageInArchive,
            TrailerPageCount = source.TrailerPageCount,
            ViewId = source.ViewId,
            ExportId = source.ExportId,
            BatesRange = source.BatesRange,
            EffectiveRedactions = source.EffectiveRedactions,
            RenderGates = source.RenderGates,
            SuppressPreviewWatermark = source.SuppressPreviewWatermark
        };
    }
}
