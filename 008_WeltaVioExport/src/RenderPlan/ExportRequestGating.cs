/*
 * Rewrites an export request so its template only asks for features that the request's render
 * gates allow. Apply passes the template and gates to ApplyToTemplate. When that returns the same
 * template instance, nothing needed masking and the original request is returned. Otherwise
 * CloneWith copies every other request field onto a new request that carries the masked template.
 * WithMessages uses the same copy path to swap only the message list. Masking edits the object
 * returned by ShallowCopy, not the template that was passed in.
 */
using System.Collections.Generic;

using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Export.RenderPlan;

/// <summary>
/// Export-request feature-gate helper.
/// Converts bindable template flags into their effective values at the request
/// boundary, according to the request's <see cref="ExportRenderGates"/>.
/// </summary>
public static class ExportRequestGating
{
    /// <summary>
    /// Returns a <see cref="ExportRequest"/> whose <c>Template</c> has any
    /// bindable Pro flag masked to its effective value when the matching render
    /// gate is false. Matter metadata is gated together.
    /// </summary>
    public static ExportRequest Apply(ExportRequest request)
    {
        // ApplyToTemplate returns its input instance only when no mask is needed, so reference
        // equality is the "nothing changed" signal. A value comparison would not give this.
        var gated = ApplyToTemplate(request.Template, request.RenderGates);
        if (ReferenceEquals(gated, request.Template))
        {
            return request;
        }

        return CloneWith(request, gated);
    }

    internal static ExportRequest WithMessages(ExportRequest request, IReadOnlyList<Message> messages)
        => CloneWith(request, request.Template, messages);

    /// <summary>
    /// Each ExportRequest property must be listed here by hand. Any property left out of this
    /// initializer takes its default on the clone. A null messages argument keeps the request's own
    /// list.
    /// </summary>
    internal static ExportRequest CloneWith(
        ExportRequest request,
        ExportTemplate template,
        IReadOnlyList<Message>? messages = null)
        => new()
        {
            Template = template,
            Chat = request.Chat,
            Messages = messages ?? request.Messages,
            Attachments = request.Attachments,
            ContactsById = request.ContactsById,
            LinkPreviewThumbnailPaths = request.LinkPreviewThumbnailPaths,
            OutputPath = request.OutputPath,
            DeviceProvenance = request.DeviceProvenance,
            BatesStartNumberOverride = request.BatesStartNumberOverride,
            FrontMatterPageCount = request.FrontMatterPageCount,
            FilterFrom = request.FilterFrom,
            FilterTo = request.FilterTo,
            EntitlementCutoff = request.EntitlementCutoff,
            WithheldMessageCount = request.WithheldMessageCount,
            PackageInArchive = request.PackageInArchive,
            ViewId = request.ViewId,
            ExportId = request.ExportId,
            BatesRange = request.BatesRange,
            EffectiveRedactions = request.EffectiveRedactions,
            RenderGates = request.RenderGates,
            SuppressPreviewWatermark = request.SuppressPreviewWatermark,
            TrailerPageCount = request.TrailerPageCount
        };

    private static ExportTemplate ApplyToTemplate(ExportTemplate template, ExportRenderGates gates)
    {
        // A gate only forces masking when the template actually uses that feature. For example, a
        // disabled Bates gate with BatesNumbering already false adds nothing here. ManifestMode
        // counts as used for any value other than None, and matter metadata counts when any of its
        // five strings is non-empty.
        var needsMask = (!gates.BatesNumberingEnabled && template.BatesNumbering)
            || (!gates.Sha256ManifestEnabled && template.ManifestMode != ManifestMode.None)
            || (!gates.AffidavitCoverPageEnabled && template.IncludeAffidavitCoverPage)
            || (!gates.MetadataCsvEnabled && template.IncludeMetadataCsv)
            || (!gates.FullResAttachmentBundleEnabled && template.IncludeFullResAttachments)
            || (!gates.BindMatterMetadataEnabled && HasAnyMatterMetadata(template));

        if (!needsMask)
        {
            return template;
        }

        // Once masking is needed, every disabled gate is applied, including gates whose flags were
        // already off. Writing the same value again changes nothing.
        var masked = template.ShallowCopy();

        if (!gates.BatesNumberingEnabled)
        {
            masked.BatesNumbering = false;
        }

        if (!gates.Sha256ManifestEnabled)
        {
            masked.ManifestMode = ManifestMode.None;
        }

        if (!gates.AffidavitCoverPageEnabled)
        {
            masked.IncludeAffidavitCoverPage = false;
        }

        if (!gates.MetadataCsvEnabled)
        {
            masked.IncludeMetadataCsv = false;
        }

        if (!gates.FullResAttachmentBundleEnabled)
        {
            masked.IncludeFullResAttachments = false;
        }

        // All five matter fields are cleared together. These are the same fields that
        // HasAnyMatterMetadata checks, so a masked template reports no matter metadata.
        if (!gates.BindMatterMetadataEnabled)
        {
            masked.CaseName = string.Empty;
            masked.CaseNumber = string.Empty;
            masked.AttorneyName = string.Empty;
            masked.AttorneyBarNumber = string.Empty;
            masked.Jurisdiction = string.Empty;
        }

        return masked;
    }

    /// <summary>
    /// Null and empty both count as absent. A whitespace-only value counts as present and would
    /// trigger masking.
    /// </summary>
    private static bool HasAnyMatterMetadata(ExportTemplate template)
        => !string.IsNullOrEmpty(template.CaseName)
            || !string.IsNullOrEmpty(template.CaseNumber)
            || !string.IsNullOrEmpty(template.AttorneyName)
            || !string.IsNullOrEmpty(template.AttorneyBarNumber)
            || !string.IsNullOrEmpty(template.Jurisdiction);
}
