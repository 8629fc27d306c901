/*
 * Maps a message's expressive send style id to a CSS modifier class and a display label for that
 * send effect. Both lookups use the same thirteen ids in two parallel tables, so an id added to
 * one table and not the other resolves in only one of the methods. Matching is ordinal and exact,
 * so a different letter case or extra text yields null, as do blank and unknown ids.
 */
namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

/// <summary>
/// Resolves an <c>expressiveSendStyleId</c> (<c>com.apple.messages.effect.CK*</c> or
/// <c>com.apple.MobileSMS.expressivesend.*</c>) to a web effect CSS modifier class and a display label.
/// </summary>
internal static class SendEffectStyle
{
    /// <summary>
    /// Keys must match exactly; some class names differ from their ids, such as impact giving
    /// effect-slam and the sparkles id giving effect-celebration.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EffectClasses =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["com.apple.MobileSMS.expressivesend.impact"] = "effect-slam",
            ["com.apple.MobileSMS.expressivesend.loud"] = "effect-loud",
            ["com.apple.MobileSMS.expressivesend.gentle"] = "effect-gentle",
            ["com.apple.MobileSMS.expressivesend.invisibleink"] = "effect-invisible-ink",
            ["com.apple.messages.effect.CKEchoEffect"] = "effect-echo",
            ["com.apple.messages.effect.CKSpotlightEffect"] = "effect-spotlight",
            ["com.apple.messages.effect.CKHappyBirthdayEffect"] = "effect-balloons",
            ["com.apple.messages.effect.CKConfettiEffect"] = "effect-confetti",
            ["com.apple.messages.effect.CKHeartEffect"] = "effect-heart",
            ["com.apple.messages.effect.CKLasersEffect"] = "effect-lasers",
            ["com.apple.messages.effect.CKFireworksEffect"] = "effect-fireworks",
            ["com.apple.messages.effect.CKShootingStarEffect"] = "effect-shooting-star",
            ["com.apple.messages.effect.CKSparklesEffect"] = "effect-celebration",
        };

    /// <summary>
    /// Holds the same keys as EffectClasses, so the label always describes the effect that the
    /// class applies.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EffectLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["com.apple.MobileSMS.expressivesend.impact"] = "Slam",
            ["com.apple.MobileSMS.expressivesend.loud"] = "Loud",
            ["com.apple.MobileSMS.expressivesend.gentle"] = "Gentle",
            ["com.apple.MobileSMS.expressivesend.invisibleink"] = "Invisible Ink",
            ["com.apple.messages.effect.CKEchoEffect"] = "Echo",
            ["com.apple.messages.effect.CKSpotlightEffect"] = "Spotlight",
            ["com.apple.messages.effect.CKHappyBirthdayEffect"] = "Balloons",
            ["com.apple.messages.effect.CKConfettiEffect"] = "Confetti",
            ["com.apple.messages.effect.CKHeartEffect"] = "Heart",
            ["com.apple.messages.effect.CKLasersEffect"] = "Lasers",
            ["com.apple.messages.effect.CKFireworksEffect"] = "Fireworks",
            ["com.apple.messages.effect.CKShootingStarEffect"] = "Shooting Star",
            ["com.apple.messages.effect.CKSparklesEffect"] = "Celebration",
        };

    internal static string? ResolveCssClass(string? expressiveSendStyleId)
    {
        if (string.IsNullOrWhiteSpace(expressiveSendStyleId))
        {
            return null;
        }

        // An id missing from the table returns null rather than a default class, so callers can
        // tell that no effect styling applies.
        return EffectClasses.TryGetValue(expressiveSendStyleId, out var cssClass) ? cssClass : null;
    }

    internal static string? ResolveLabel(string? expressiveSendStyleId)
    {
        if (string.IsNullOrWhiteSpace(expressiveSendStyleId))
        {
            return null;
        }

        // An unknown id returns null, so callers must handle a missing label as well as a blank
        // id.
        return EffectLabels.TryGetValue(expressiveSendStyleId, out var label) ? label : null;
    }
}
