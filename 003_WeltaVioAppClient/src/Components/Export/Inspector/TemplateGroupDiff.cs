/*
 * Determines which inspector groups of an ExportTemplate differ between a baseline and a current
 * template. Membership maps each group to a function that folds that group's fields into one
 * signature string through Join. A group is dirty when its two signatures differ under ordinal
 * comparison. Groups takes its order from InspectorGroupSummaries.All and keeps only groups that
 * have a Membership entry; DirtyGroups reports dirty groups in that order. Groups depends on
 * Membership, which works because static initializers run in textual order and Membership is
 * declared first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export.Inspector;

/// <summary>
/// Holds only static members; every query is a pure function of the two templates passed in.
/// </summary>
public sealed class TemplateGroupDiff
{
    /// <summary>
    /// A template field listed in no group here never marks any group dirty. The argument order
    /// inside each Join only needs to stay consistent, because both templates are passed through
    /// the same function.
    /// </summary>
    private static readonly IReadOnlyDictionary<InspectorGroup, System.Func<ExportTemplate, string>> Membership =
        new Dictionary<InspectorGroup, System.Func<ExportTemplate, string>>
        {
            [InspectorGroup.Messages] = template => Join(
                template.IncludeDeletedMessages,
                template.IncludeEditHistory,
                template.IncludeUnsentMessages,
                template.SummaryBlock,
                template.IncludeServiceBadge,
                template.IncludeMessageIndex),
            [InspectorGroup.Look] = template => Join(
                template.BubbleStyle,
                template.BubbleColorScheme,
                template.FontSizeBody,
                template.MessageSpacing,
                template.DateHeaderStyle,
                template.ImageScale),
            [InspectorGroup.Page] = template => Join(
                template.PageSize,
                template.Orientation,
                template.LayoutColumns,
                template.MarginTop,
                template.MarginBottom,
                template.MarginLeft,
                template.MarginRight,
                template.ShowProfilePhotos,
                template.ShowAvatarInitials),
            [InspectorGroup.Details] = template => Join(
                template.ShowTimestamps,
                template.IncludeSenderNames,
                template.SenderNameFrequency,
                template.IncludeDeliveryStatus,
                template.IncludeReactions,
                template.ReactionDetailLevel,
                template.ReactionRenderMode,
                template.LoadReactionDetails,
                template.IncludeInlineReplies,
                template.IncludeLinkPreviews,
                template.IncludeLinkPreviewUrl,
                template.EmbedImageThumbnails,
                template.ShowAttachmentLocators),
            [InspectorGroup.HeaderFooter] = template => Join(
                template.ShowHeader,
                template.HeaderLeft,
                template.HeaderCenter,
                template.HeaderRight,
                template.ShowHeaderDivider,
                template.ShowFooter,
                template.FooterLeft,
                template.FooterCenter,
                template.FooterRight,
                template.ShowFooterDivider,
                template.HeaderFooterFontSize),
            [InspectorGroup.Legal] = template => Join(
                template.IncludeDeviceProvenanceFooter,
                template.BatesNumbering,
                template.BatesPrefix,
                template.BatesStartNumber,
                template.BatesPaddingWidth,
                template.BatesPlacement,
                template.BatesSeparator,
                template.IncludeAttachmentList,
                template.OutputFormatPdfA,
                template.IncludeAffidavitCoverPage,
                template.IncludeMetadataCsv,
                template.IncludeFullResAttachments,
                template.ManifestMode,
                template.CaseName,
                template.CaseNumber,
                template.AttorneyName,
                template.AttorneyBarNumber,
                template.Jurisdiction),
        };

    /// <summary>Ordered group ids for the inspector chips.</summary>
    public static IReadOnlyList<InspectorGroup> Groups { get; } =
        InspectorGroupSummaries.All
            .Select(descriptor => descriptor.Group)
            .Where(Membership.ContainsKey)
            .ToArray();

    /// <summary>Dirty status for all groups in one diff pass (chips).</summary>
    public static IReadOnlyList<InspectorGroup> DirtyGroups(
        ExportTemplate? baseline,
        ExportTemplate? current)
    {
        // If either template is missing, the method reports no dirty groups rather than all of
        // them.
        if (baseline == null || current == null)
            return System.Array.Empty<InspectorGroup>();

        // Filtering Groups keeps the InspectorGroupSummaries order in the result and excludes
        // groups that have no Membership entry.
        return Groups
            .Where(group => !SignaturesMatch(group, baseline, current))
            .ToArray();
    }

    public static bool IsDirty(InspectorGroup group, ExportTemplate? baseline, ExportTemplate? current)
    {
        // A group with no Membership entry is treated as clean. Checking ContainsKey first also
        // prevents the KeyNotFoundException that Membership[group] in SignaturesMatch would throw.
        if (baseline == null || current == null || !Membership.ContainsKey(group))
            return false;
        return !SignaturesMatch(group, baseline, current);
    }

    private static bool SignaturesMatch(InspectorGroup group, ExportTemplate baseline, ExportTemplate current)
    {
        var fields = Membership[group];
        // Both signatures are rebuilt on every call and nothing is cached, so the cost grows with
        // the number of fields in the group.
        return string.Equals(fields(baseline), fields(current), System.StringComparison.Ordinal);
    }

    private static string Join(params object?[] values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            // IFormattable values such as numbers and enums are formatted with the invariant
            // culture, so the signature does not change with the user's culture; for example, 1.5
            // always becomes "1.5", never "1,5". A bool goes through ToString and becomes "True"
            // or "False". A null becomes an empty string.
            var text = value switch
            {
                null => string.Empty,
                System.IFormattable formattable => formattable.ToString(
                    null,
                    System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty,
            };
            // The length prefix stops adjacent values from blending into each other. For example,
            // "a|b" followed by "c" gives "3:a|b|1:c|", while "a" followed by "b|c" gives
            // "1:a|3:b|c|". A null and an empty string both give "0:|", so switching between them
            // is not detected.
            builder.Append(text.Length).Append(':').Append(text).Append('|');
        }

        // The result is meaningful only when compared with a signature built from the same field
        // list.
        return builder.ToString();
    }
}
