using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Export-scope color-scheme constants and lookups. Colors are available both as hex
/// strings and as QuestPDF <c>Color</c> values.
/// </summary>
public static class ColorSchemes
{
    // Authentic palette: iMessage blue, SMS green, incoming gray.
    public const string AuthenticSentIMessageHex = "#0b84fe";
    public const string AuthenticSentSmsHex = "#3ac15e";
    public const string AuthenticReceivedHex = "#e5e5ea";

    // Ink-Saving palette: near-white fills with tinted border.
    public const string InkSavingSentIMessageHex = "#e8f1fa";
    public const string InkSavingSentSmsHex = "#e8f3ed";
    public const string InkSavingReceivedHex = "#f2f2f2";
    public const string InkSavingBorderIMessageHex = "#0b84fe";
    public const string InkSavingBorderSmsHex = "#3ac15e";
    public const string InkSavingBorderReceivedHex = "#8e8e93";
    public const string InkSavingTextHex = "#000000";
    public const string InkSavingAvatarBgHex = "#e0e0e0";
    public const string InkSavingAvatarTextHex = "#1c1c1e";

    // Reaction pill: dark ink with a thin gray border on a transparent fill.
    public const string ReactionPillForegroundHex = "#1C1C1E";
    public const string ReactionPillBorderHex = "#8E8E93";
    public const string ReactionPillTransparentBg = "transparent";

    /// <summary>
    /// Width in points of the Ink-Saving border.
    /// </summary>
    public const float InkSavingBorderWidth = 0.75f;

    public const string InitialsFallbackHex = "#8e8e93";

    public static QuestPDF.Infrastructure.Color GetBubbleColor(
        BubbleColorScheme scheme,
        bool isSent,
        bool isIMessage)
    {
        if (scheme == BubbleColorScheme.Authentic)
        {
            return isSent
                ? (isIMessage ? AuthenticIMessage : AuthenticSms)
                : AuthenticIncoming;
        }
        // Any scheme other than Authentic falls through to Ink-Saving.
        return isSent
            ? (isIMessage ? InkSavingSentIMessage : InkSavingSentSms)
            : InkSavingReceived;
    }

    /// <summary>
    /// Hex-string variant of <see cref="GetBubbleColor"/>: the same lookup returned as a
    /// literal <see cref="string"/>.
    /// </summary>
    public static string GetBubbleColorHex(
        BubbleColorScheme scheme,
        bool isSent,
        bool isIMessage)
    {
        if (scheme == BubbleColorScheme.Authentic)
        {
            return isSent ? (isIMessage ? AuthenticSentIMessageHex : AuthenticSentSmsHex) : AuthenticReceivedHex;
        }
        return isSent ? (isIMessage ? InkSavingSentIMessageHex : InkSavingSentSmsHex) : InkSavingReceivedHex;
    }

    /// <summary>
    /// Ink-Saving border color as a hex string, by bubble direction and service.
    /// </summary>
    public static string GetInkSavingBorderHex(bool isSent, bool isIMessage) =>
        isSent ? (isIMessage ? InkSavingBorderIMessageHex : InkSavingBorderSmsHex) : InkSavingBorderReceivedHex;

    public static QuestPDF.Infrastructure.Color GetBubbleTextColor(
        BubbleColorScheme scheme,
        bool isSent,
        bool isIMessage)
    {
        // Only Authentic sent bubbles use white text, on their dark fills; all others use black.
        if (scheme == BubbleColorScheme.Authentic)
            return isSent ? Colors.White : Colors.Black;
        return Colors.Black;
    }

    public static QuestPDF.Infrastructure.Color GetBorderColor(
        BubbleColorScheme scheme,
        bool isSent,
        bool isIMessage)
    {
        // No theme border color for any bubble direction or scheme.
        return Colors.Transparent;
    }

    /// <summary>
    /// The same sender id always maps to the same color, so avatars stay steady across pages and
    /// exports.
    /// </summary>
    public static QuestPDF.Infrastructure.Color GetInitialsBackgroundColor(string? senderId)
    {
        // Char-code fold (acc*31 + c, masked to non-negative) modded into the 6-color palette.
        if (string.IsNullOrEmpty(senderId))
        {
            return ParseHex(InitialsFallbackHex);
        }
        int acc = 0;
        foreach (char c in senderId)
        {
            // The mask keeps acc non-negative after overflow, so the modulo index is never
            // negative.
            acc = unchecked(acc * 31 + c) & int.MaxValue;
        }
        return ParseHex(InitialsPaletteHex[acc % InitialsPaletteHex.Length]);
    }

    /// <summary>
    /// Must be declared before the cached fields below if those ever read it, because static fields
    /// initialize in textual order.
    /// </summary>
    private static readonly string[] InitialsPaletteHex =
    [
        "#5856d6",
        "#ff9500",
        "#ff2d55",
        "#34aadc",
        "#4cd964",
        "#ff3b30",
    ];

    private static QuestPDF.Infrastructure.Color ParseHex(string hex)
    {
        // Expects exactly six hex digits after an optional '#'; short or alpha forms throw.
        string stripped = hex.StartsWith('#') ? hex[1..] : hex;
        byte r = Convert.ToByte(stripped.Substring(0, 2), 16);
        byte g = Convert.ToByte(stripped.Substring(2, 2), 16);
        byte b = Convert.ToByte(stripped.Substring(4, 2), 16);
        // Alpha is always opaque, so a "transparent" string cannot pass through here.
        return QuestPDF.Infrastructure.Color.FromARGB(255, r, g, b);
    }

    // Cached constants section.
    private static readonly QuestPDF.Infrastructure.Color AuthenticIMessage = ParseHex(AuthenticSentIMessageHex);
    private static readonly QuestPDF.Infrastructure.Color AuthenticSms = ParseHex(AuthenticSentSmsHex);
    private static readonly QuestPDF.Infrastructure.Color AuthenticIncoming = ParseHex(AuthenticReceivedHex);
    private static readonly QuestPDF.Infrastructure.Color InkSavingSentIMessage = ParseHex(InkSavingSentIMessageHex);
    private static readonly QuestPDF.Infrastructure.Color InkSavingSentSms = ParseHex(InkSavingSentSmsHex);
    private static readonly QuestPDF.Infrastructure.Color InkSavingReceived = ParseHex(InkSavingReceivedHex);
}
