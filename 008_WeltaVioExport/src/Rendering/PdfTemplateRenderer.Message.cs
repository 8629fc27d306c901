/*
 * Draws poll option rows in two styles. The authentic style uses a rounded SVG pill, stacked voter
 * avatars with initials, an overflow count and a radio marker. The legal style is plain text: the
 * option with its vote count, an explicit "(your vote)" label, and a bulleted voter list with UTC
 * timestamps. SVG markup for the avatars and radio marker is built as strings with
 * invariant-culture numbers. Voter colors come from list position and initials from the voter's
 * name.
 */
using System.Globalization;
using System.Net;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

public sealed partial class PdfTemplateRenderer
{
    private void RenderPollOptionRowAuthentic(PollOptionRow node, IContainer container)
    {
        var bgColor = node.IsSelected ? PollPillSelectedBg : PollPillUnselectedBg;
        var textColor = node.IsSelected ? PollPillSelectedText : PollPillUnselectedText;
        var radioBorder = node.IsSelected ? PollRadioSelectedBorder : PollRadioUnselectedBorder;

        container.PaddingVertical(PollPillVerticalPadding).Column(col =>
        {
            IContainer? pillInner = null;
            // The pill background is an SVG layer behind the primary layer, which holds the row
            // content. Radius 15 on a 30 pt tall pill gives fully round ends.
            col.Item().Height(PollPillHeight).Layers(layers =>
            {
                layers.Layer()
                    .Svg(size => BuildRoundedRectSvg(size.Width, size.Height, 15f, bgColor, 0, null));
                pillInner = layers.PrimaryLayer();
            });

            // The Layers callback has already run, so pillInner is set. Content goes inside the
            // pill, inset 14 pt on the left and 10 pt on the right.
            pillInner!.PaddingLeft(14f).PaddingRight(10f).Row(row =>
            {
                row.RelativeItem()
                    .AlignMiddle()
                    .Text(node.OptionText)
                    .FontFamily("Segoe UI")
                    .FontSize(11f)
                    .SemiBold()
                    .FontColor(ParseColor(textColor));

                if (node.Voters.Count > 0)
                {
                    // At most PollVoterAvatarCap avatars are drawn, each 12 pt further right than
                    // the last. Three voters give a stack width of 18 + 2 × 12 = 42 pt.
                    var visible = Math.Min(node.Voters.Count, PollVoterAvatarCap);
                    var avatarStackWidth = PollVoterAvatarSize + (visible - 1) * 12f;

                    row.AutoItem()
                        .PaddingLeft(6f)
                        .PaddingRight(8f)
                        .AlignMiddle()
                        .Width(avatarStackWidth)
                        .Height(PollVoterAvatarSize)
                        .Layers(layers =>
                        {
                            // Layers are added in reverse index order, so voter 0's layer is
                            // declared last.
                            for (var i = visible - 1; i >= 0; i--)
                            {
                                // The loop variable is copied because the Svg callback runs later.
                                // A for-loop variable is shared across iterations, so capturing it
                                // directly would see its final value.
                                var idx = i;
                                var voter = node.Voters[idx];
                                var fill = GetVoterColor(idx);
                                var leftOffset = idx * 12f;

                                layers.Layer()
                                    .Svg(size => BuildVoterAvatarSvg(
                                        size.Width, size.Height, leftOffset, PollVoterAvatarSize, fill, bgColor,
                                        GetVoterInitials(voter.Name)));
                            }
                            // QuestPDF's Layers needs a primary layer. This empty one lets the
                            // stack's size come from the Width and Height set above.
                            layers.PrimaryLayer();
                        });

                    if (node.Voters.Count > PollVoterAvatarCap)
                    {
                        // Voters beyond the cap are shown as a count. Eight voters with a cap of 5
                        // display "+3".
                        var overflow = node.Voters.Count - PollVoterAvatarCap;
                        row.AutoItem()
                            .AlignMiddle()
                            .PaddingRight(6f)
                            .Text($"+{overflow}")
                            .FontFamily("Segoe UI")
                            .FontSize(9f)
                            .FontColor(ParseColor(textColor));
                    }
                }

                row.ConstantItem(PollRadioSize)
                    .AlignMiddle()
                    .Element(radio =>
                    {
                        // The radio marker gets a fixed square cell. Its ring and dot color follow
                        // the selection state.
                        radio.Height(PollRadioSize).Width(PollRadioSize).Svg(size =>
                            BuildPollRadioSvg(size.Width, radioBorder, node.IsSelected));
                    });
            });
        });
    }

    private void RenderPollOptionRowLegal(PollOptionRow node, IContainer container)
    {
        container.PaddingVertical(PollLegalPillVerticalPadding).Column(col =>
        {
            col.Item().Text(tx =>
            {
                // Gives singular text for exactly one vote, such as "1 vote", and "0 votes" or "7
                // votes" otherwise.
                var voteLabel = node.VoteCount == 1 ? "1 vote" : $"{node.VoteCount} votes";

                var optionSpan = tx.Span(node.OptionText)
                    .FontFamily(PollLegalTextFont)
                    .FontSize(PollLegalBodyFontSize)
                    .FontColor(ParseColor(PollLegalBodyColor));
                if (node.IsSelected) optionSpan.Bold();

                var voteSpan = tx.Span("  —  " + voteLabel)
                    .FontFamily(PollLegalTextFont)
                    .FontSize(PollLegalBodyFontSize)
                    .FontColor(ParseColor(PollLegalMutedColor));
                if (node.IsSelected) voteSpan.Bold();

                // Besides bold text, the selected row gets an explicit label, so the selection is
                // shown without relying on color.
                if (node.IsSelected)
                {
                    tx.Span("  (your vote)")
                        .FontFamily(PollLegalTextFont)
                        .FontSize(PollLegalBodyFontSize)
                        .Bold()
                        .FontColor(ParseColor(PollLegalBodyColor));
                }
            });

            if (node.Voters.Count > 0)
            {
                foreach (var voter in node.Voters)
                {
                    col.Item().PaddingLeft(PollLegalVoterIndentPt).Text(tx =>
                    {
                        tx.Span("• ")
                            .FontFamily(PollLegalTextFont)
                            .FontSize(PollLegalVoterFontSize)
                            .FontColor(ParseColor(PollLegalMutedColor));
                        tx.Span(voter.Name)
                            .FontFamily(PollLegalTextFont)
                            .FontSize(PollLegalVoterFontSize)
                            .FontColor(ParseColor(PollLegalBodyColor));

                        // A default DateTime means no timestamp, and the dash and stamp are
                        // omitted.
                        if (voter.VotedAtUtc != default)
                        {
                            // Non-UTC values are converted with ToUniversalTime, which treats
                            // Unspecified kinds as local time.
                            var stamp = voter.VotedAtUtc.Kind == DateTimeKind.Utc
                                ? voter.VotedAtUtc
                                : voter.VotedAtUtc.ToUniversalTime();
                            tx.Span("  —  " + stamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC")
                                .FontFamily(PollLegalStampFont)
                                .FontSize(PollLegalVoterFontSize)
                                .FontColor(ParseColor(PollLegalMutedColor));
                        }
                    });
                }
            }
        });
    }

    /// <summary>
    /// Draws a ring-colored circle with a filled circle 0.5 pt smaller on top, which leaves a thin
    /// ring matching the pill. The initials are centered on it. With diameter 18 and offset 24, the
    /// circle centers at 33,9 with r 9 and inner r 8.5, and the text baseline is 14.4 at font size
    /// 9.
    /// </summary>
    private static string BuildVoterAvatarSvg(float canvasWidth, float canvasHeight,
        float offsetX, float diameter, string fill, string ringColor, string initials)
    {
        var cx = (offsetX + diameter / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var cy = (diameter / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var r = (diameter / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var innerR = (diameter / 2f - 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var cw = canvasWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var ch = canvasHeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var fontY = (diameter / 2f + diameter * 0.3f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var fontSize = (diameter * 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // HTML-encoding keeps characters such as < and & in names from breaking the SVG markup.
        var safeInitials = System.Net.WebUtility.HtmlEncode(initials);

        return $"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{cw}" height="{ch}">
              <circle cx="{cx}" cy="{cy}" r="{r}" fill="{ringColor}"/>
              <circle cx="{cx}" cy="{cy}" r="{innerR}" fill="{fill}"/>
              <text x="{cx}" y="{fontY}" fill="#FFFFFF" font-family="Segoe UI, Arial, sans-serif"
                    font-weight="600" font-size="{fontSize}" text-anchor="middle">{safeInitials}</text>
            </svg>
            """;
    }

    private static string BuildPollRadioSvg(float size, string borderColor, bool isSelected)
    {
        var s = size.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var center = (size / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The ring radius is one point inside the edge, which leaves room for the 1.5-wide stroke.
        // At size 16, the center is 8, the radius 7 and the dot radius 4.
        var radius = (size / 2f - 1f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var dotRadius = (size * 0.25f).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Only selected options get the inner dot. Unselected ones render just the empty ring.
        var fillDot = isSelected
            ? $"""<circle cx="{center}" cy="{center}" r="{dotRadius}" fill="{borderColor}"/>"""
            : "";

        return $"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{s}" height="{s}">
              <circle cx="{center}" cy="{center}" r="{radius}" fill="none" stroke="{borderColor}" stroke-width="1.5"/>
              {fillDot}
            </svg>
            """;
    }

    /// <summary>
    /// Indexes 0 to 4 get distinct colors and higher indexes share grey. The authentic row passes
    /// only indexes below its avatar cap of 5.
    /// </summary>
    private static string GetVoterColor(int index) => index switch
    {
        0 => "#5A8A6A",
        1 => "#5A6A8A",
        2 => "#8A5A6A",
        3 => "#8A7A5A",
        4 => "#6A5A8A",
        _ => "#5A5A5A",
    };

    /// <summary>
    /// Blank names give "?". A single word gives its first two characters in upper case, so "ada"
    /// becomes "AD". Otherwise the first letters of the first and last words are used, so "Ada Mae
    /// Byron" becomes "AB". Names are split only on spaces.
    /// </summary>
    private static string GetVoterInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant()
                                 : (parts[0][0] + parts[^1][0].ToString()).ToUpperInvariant();
    }
}
