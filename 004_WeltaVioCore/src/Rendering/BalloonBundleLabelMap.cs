using System;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Maps opaque balloon-extension bundle IDs to a human content label shown when the
/// embedded payload is unavailable (handwriting/Digital Touch/URL-balloon/findmy families).
/// Table-driven.
/// </summary>
public static class BalloonBundleLabelMap
{
    public const string HandwritingBundleId = "com.apple.Handwriting.HandwritingProvider";
    public const string DigitalTouchBundleId = "com.apple.DigitalTouchBalloonProvider";
    public const string UrlBalloonBundleId = "com.apple.messages.URLBalloonProvider";

    /// <summary>Human content label for a balloon-extension bundle, or null when the id is null or empty.</summary>
    public static string? GetLabel(string? balloonBundleId)
    {
        // Null or empty means no extension, so nothing is shown instead of the generic fallback
        // label.
        if (string.IsNullOrEmpty(balloonBundleId)) return null;
        // Exact IDs are matched first; the substring checks below only run when none of them
        // match.
        switch (balloonBundleId)
        {
            case HandwritingBundleId: return "✏\uFE0F Handwritten message";
            case DigitalTouchBundleId: return "💗 Digital Touch";
            case UrlBalloonBundleId: return "🔗 Link preview";
        }
        // These checks are substring matches, ordinal and case-sensitive, so IDs with prefixes or
        // suffixes still match; the first match wins.
        if (balloonBundleId.Contains("com.apple.findmy.", StringComparison.Ordinal)) return "📍 Location shared via Find My";
        if (balloonBundleId.Contains("com.apple.family.InviteMessageBubbleExtension", StringComparison.Ordinal)) return "👨\u200D👩\u200D👧 Family invite";
        if (balloonBundleId.Contains("com.apple.PassbookUIService.PeerPaymentMessagesExtension", StringComparison.Ordinal)) return "💵 Apple Cash";
        if (balloonBundleId.Contains("com.apple.mobileslideshow.PhotosMessagesApp", StringComparison.Ordinal)) return "🖼\uFE0F Photo collection";
        if (balloonBundleId.Contains("com.gamerdelights.gamepigeon", StringComparison.Ordinal)) return "🎮 GamePigeon";
        if (balloonBundleId.Contains("com.apple.icloud.apps.messages.business", StringComparison.Ordinal)) return "💼 Business chat";
        if (balloonBundleId.Contains("com.apple.messages.Polls", StringComparison.Ordinal)) return "📊 Poll";
        // Any unknown non-empty bundle ID gets this generic label, so the method never returns
        // null for one.
        return "📦 iMessage app content";
    }
}
