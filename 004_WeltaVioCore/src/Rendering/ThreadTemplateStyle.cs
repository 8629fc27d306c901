using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// An export template's design settings distilled into the handful of
/// render-relevant values the renderers consume: a font-scale
/// multiplier, the message gap, bubble corner radius / padding, the
/// ink-saving overrides, and the flags that hide avatars or flush bubbles
/// against the left margin. Built from an <see cref="ExportTemplate"/> via
/// <see cref="From"/>. The ink-saving colour slots are emitted only when
/// ink-saving is selected - under <see cref="BubbleColorScheme.Authentic"/>
/// the CSS carries no colour overrides.
/// </summary>
public sealed record ThreadTemplateStyle
{
    // Ink-saving palette: light fills with coloured 1px borders by sender
    // and black text.
    internal const string InkSavingSentIMessageHex = "#e8f1fa";
    /// <summary>
    /// Sent SMS bubbles get their own light fill so they stay distinguishable from iMessage sends
    /// once the saturated colours are dropped.
    /// </summary>
    internal const string InkSavingSentSmsHex = "#e8f3ed";
    internal const string InkSavingReceivedHex = "#f2f2f2";
    internal const string InkSavingBorderIMessageHex = "#0b84fe";
    internal const string InkSavingBorderSmsHex = "#3ac15e";
    internal const string InkSavingBorderReceivedHex = "#8e8e93";
    internal const string InkSavingTextHex = "#000000";
    internal const float InkSavingBorderWidthPx = 1.0f;
    /// <summary>
    /// 0.9375 rem is 15 px at the usual 16 px root size; ToCssVariables multiplies it by FontScale,
    /// so a scale of 1.2 gives 1.125rem.
    /// </summary>
    internal const double BodyFontRemBase = 0.9375;

    public required BubbleStyle BubbleStyle { get; init; }

    public required BubbleColorScheme ColorScheme { get; init; }

    public required DateHeaderStyle DateHeaderStyle { get; init; }

    /// <summary>
    /// Multiplier applied to the body font size; also scales the bubble
    /// padding.
    /// </summary>
    public required double FontScale { get; init; }

    /// <summary>Inter-message gap in CSS px.</summary>
    public required double MessageGapPx { get; init; }

    /// <summary>
    /// Bubble corner radius in CSS px. <see cref="BubbleStyle.Plain"/>
    /// forces 0 (flat-edged bubbles); the other styles keep 18 px.
    /// </summary>
    public required double CornerRadiusPx { get; init; }

    /// <summary>Bubble vertical padding in CSS px (6, or 4 for Compact, times the font scale).</summary>
    public required double PaddingBlockPx { get; init; }

    /// <summary>Bubble horizontal padding in CSS px (10, or 8 for Compact, times the font scale).</summary>
    public required double PaddingInlinePx { get; init; }

    /// <summary>
    /// True for <see cref="BubbleStyle.Plain"/>: bubbles flush against
    /// the left margin.
    /// </summary>
    public required bool FlushLeft { get; init; }

    /// <summary>
    /// True when both profile photos and avatar initials are turned off
    /// in the design, or the style is Compact / Plain.
    /// </summary>
    public required bool HideAvatars { get; init; }

    /// <summary>Whether the design includes sender names above incoming bubbles.</summary>
    public required bool ShowSenderNames { get; init; }

    /// <summary>Whether the design includes outgoing delivery status lines.</summary>
    public required bool ShowDeliveryStatus { get; init; }

    /// <summary>
    /// Hash of the design settings (see
    /// <see cref="ExportTemplate.GetSettingsHash"/>).
    /// </summary>
    public required string SettingsHash { get; init; }

    /// <summary>
    /// The baseline style used when no design applies: the style of a
    /// default <see cref="ExportTemplate"/>.
    /// </summary>
    public static ThreadTemplateStyle Default { get; } = From(new ExportTemplate());

    /// <summary>
    /// Distils a template's design settings into render-ready values.
    /// </summary>
    public static ThreadTemplateStyle From(ExportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);

        // The scale comes from the body point size alone, and the padding below is multiplied by
        // it, so larger text also gets roomier bubbles.
        var fontScale = FontSizeScaleMapper.FromPointSize(template.FontSizeBody);
        var compact = template.BubbleStyle == BubbleStyle.Compact;
        var plain = template.BubbleStyle == BubbleStyle.Plain;

        // Compact bubbles use tighter padding; both scale with the font.
        var basePadBlock = (compact ? 4f : 6f) * fontScale;
        // Example: a non-compact bubble at scale 1.2 gets 7.2 px block and 12 px inline padding.
        var padInline = (compact ? 8f : 10f) * fontScale;

        return new ThreadTemplateStyle
        {
            BubbleStyle = template.BubbleStyle,
            ColorScheme = NormaliseScheme(template.BubbleColorScheme),
            DateHeaderStyle = template.DateHeaderStyle,
            FontScale = fontScale,
            MessageGapPx = RenderConstants.SpacingPts(template.MessageSpacing),
            CornerRadiusPx = plain ? 0 : 18,
            PaddingBlockPx = basePadBlock,
            PaddingInlinePx = padInline,
            FlushLeft = plain,
            HideAvatars = plain || compact || (!template.ShowProfilePhotos && !template.ShowAvatarInitials),
            ShowSenderNames = template.IncludeSenderNames,
            ShowDeliveryStatus = template.IncludeDeliveryStatus,
            SettingsHash = template.GetSettingsHash(),
        };
    }

    /// <summary>
    /// Resolves the style a per-thread override should render with:
    /// the catalogue entry matching <paramref name="templateId"/>
    /// case-insensitively, else the first catalogue entry, else
    /// <see cref="Default"/> when the catalogue is empty.
    /// </summary>
    public static ThreadTemplateStyle Resolve(string? templateId, IReadOnlyList<ExportTemplate> catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        if (!string.IsNullOrWhiteSpace(templateId))
        {
            foreach (var template in catalogue)
            {
                // The id is compared through its string form, so an id written in a different
                // letter case still matches.
                if (string.Equals(template.Id.ToString(), templateId, StringComparison.OrdinalIgnoreCase))
                {
                    return From(template);
                }
            }
        }

        // An id that is null, blank or matches nothing falls back to the first catalogue entry,
        // not to Default; Default is used only when the catalogue is empty.
        return catalogue.Count > 0 ? From(catalogue[0]) : Default;
    }

    /// <summary>
    /// The CSS custom properties this style drives, in a fixed order,
    /// as a run of <c>name:value;</c> declarations. The ink-saving colour
    /// overrides are added only for the ink-saving scheme.
    /// </summary>
    public string ToCssVariables()
    {
        var css = new StringBuilder();
        // Values pass through Num, so they always use a dot decimal separator and at most four
        // decimals whatever the current culture.
        Append(css, "--tpl-font-scale", Num(FontScale));
        // The 15 px body font expressed in rem, scaled by the font scale.
        Append(css, "--tpl-body-font-size", Num(BodyFontRemBase * FontScale) + "rem");
        Append(css, "--tpl-message-gap", Px(MessageGapPx));
        Append(css, "--tpl-bubble-radius", Px(CornerRadiusPx));
        Append(css, "--tpl-bubble-padding-block", Px(PaddingBlockPx));
        Append(css, "--tpl-bubble-padding-inline", Px(PaddingInlinePx));

        // Authentic (the default) emits no colour overrides.
        if (ColorScheme == BubbleColorScheme.InkSaving)
        {
            Append(css, "--tpl-bubble-sent-imessage", InkSavingSentIMessageHex);
            Append(css, "--tpl-bubble-sent-sms", InkSavingSentSmsHex);
            Append(css, "--tpl-bubble-received", InkSavingReceivedHex);
            Append(css, "--tpl-bubble-sent-fg", InkSavingTextHex);
            Append(css, "--tpl-bubble-received-fg", InkSavingTextHex);
            Append(css, "--tpl-bubble-border-imessage", InkSavingBorderIMessageHex);
            Append(css, "--tpl-bubble-border-sms", InkSavingBorderSmsHex);
            Append(css, "--tpl-bubble-border-received", InkSavingBorderReceivedHex);
            // The width is emitted only with the ink-saving colours, so the authentic scheme gets
            // no border width from this method.
            Append(css, "--tpl-bubble-border-width", Px(InkSavingBorderWidthPx));
        }

        return css.ToString();
    }

    /// <summary>
    /// The structural classes to add to the document root
    /// (space-separated, no leading dot): always the bubble-style and
    /// colour-scheme classes, plus the flush-left, no-avatar and
    /// date-header classes when they apply.
    /// </summary>
    public string ToCssClasses()
    {
        // The first two classes are always present; up to four optional ones follow, which is why
        // the capacity is six.
        var classes = new List<string>(6)
        {
            BubbleStyle switch
            {
                BubbleStyle.Plain => "tpl-bubble-plain",
                BubbleStyle.Compact => "tpl-bubble-compact",
                _ => "tpl-bubble-styled",
            },
            ColorScheme == BubbleColorScheme.InkSaving ? "tpl-scheme-inksaving" : "tpl-scheme-authentic",
        };

        if (FlushLeft)
        {
            classes.Add("tpl-flush-left");
        }

        if (HideAvatars)
        {
            classes.Add("tpl-no-avatars");
        }

        // Only LeftAligned and Hidden add a class; every other header style adds none and keeps
        // the default layout.
        switch (DateHeaderStyle)
        {
            case DateHeaderStyle.LeftAligned:
                classes.Add("tpl-date-left");
                break;
            case DateHeaderStyle.Hidden:
                classes.Add("tpl-date-hidden");
                break;
        }

        return string.Join(' ', classes);
    }

    private static BubbleColorScheme NormaliseScheme(BubbleColorScheme scheme) =>
        scheme == BubbleColorScheme.Authentic ? BubbleColorScheme.Authentic : BubbleColorScheme.InkSaving;

    private static void Append(StringBuilder css, string name, string value) =>
        css.Append(name).Append(':').Append(value).Append(';');

    private static string Px(double value) => Num(value) + "px";

    /// <summary>
    /// The "0.####" format drops trailing zeros, so 18.0 prints as "18" and 7.2 as "7.2".
    /// </summary>
    private static string Num(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
