/*
 * Produces a copy of an export request holding only one contiguous window of its messages. Every
 * other setting, such as template, attachments, Bates and filter values, stays exactly as in the
 * source, so a caller can handle one window of messages at a time.
 */
using System.Linq;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Copies an <see cref="ExportRequest"/> with its message list restricted to the
/// half-open [<paramref name="startIndex"/>, <paramref name="endIndex"/>) range.
/// Every other field is reference-copied unchanged.
/// </summary>
internal static class MessageRangeWindow
{
    /// <summary>
    /// LINQ Skip and Take clamp rather than throw. With 10 messages, Slice(3, 7) yields messages
    /// 3–6, and Slice(8, 20) yields 8–9. An endIndex at or below startIndex produces an empty list.
    /// The list is newly built, while every other property still refers to the source's objects.
    /// </summary>
    internal static ExportRequest Slice(ExportRequest source, int startIndex, int endIndex)
    {
        var slice = source.Messages.Skip(startIndex).Take(endIndex - startIndex).ToList();
        return new ExportRequest
        {
            Template = source.Template,
            Chat = source.Chat,
            Messages = slice,
            Attachments = source.Attachments,
            ContactsById = source.ContactsById,
            LinkPreviewThumbnailPaths = source.LinkPreviewThumbnailPaths,
            OutputPath = source.OutputPath,
            DeviceProvenance = source.DeviceProvenance,
            BatesStartNumberOverride = source.BatesStartNumberOverride,
            FrontMatterPageCount = source.FrontMatterPageCount,
            FilterFrom = source.FilterFrom,
            FilterTo = source.FilterTo,
            EntitlementCutoff = source.EntitlementCutoff,
            WithheldMessageCount = source.WithheldMessageCount,
            PackageInArchive = source.PackageInArchive,
            ViewId = source.ViewId,
            ExportId = source.ExportId,
            BatesRange = source.BatesRange,
            EffectiveRedactions = source.EffectiveRedactions,
            RenderGates = source.RenderGates,
            SuppressPreviewWatermark = source.SuppressPreviewWatermark,
        };
    }
}
