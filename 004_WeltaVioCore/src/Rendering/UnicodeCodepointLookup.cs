/*
 * Builds a readable label for emoji text by splitting it into codepoints, printing each as U+hex,
 * and adding names from an embedded table or from a few fixed codepoints. FormatForensic drives
 * the flow: EnumerateCodepoints turns the UTF-16 string into codepoints, FormatCodepointList
 * renders them, and BuildCombinedName picks names through GetName. For multi-codepoint input,
 * joiners and presentation selectors are left out of the names. InferCategory may then prefix a
 * group word such as FAMILY when a zero-width joiner links person names. The only shared state is
 * the static Names table, which is only read after initialisation, so the methods can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Synthesizes the forensic <c>emoji (U+xxxx Name)</c> label for emoji
/// text: the original text followed by its codepoints and, where known,
/// the Unicode character names.
/// </summary>
public static class UnicodeCodepointLookup
{
    // Zero-width joiner (U+200D) marks a multi-codepoint cluster;
    // FE0F/FE0E are presentation selectors; 1F3FB..1F3FF are the
    // skin-tone modifiers.
    private const int ZeroWidthJoiner = 0x200D;
    private const int VariationSelector16 = 0xFE0F;
    private const int VariationSelector15 = 0xFE0E;
    private const int SkinToneLightStart = 0x1F3FB;
    private const int SkinToneDarkEnd = 0x1F3FF;
    /// <summary>
    /// These upper bounds pick the hex width in FormatCodepoint: up to FFFF prints four digits, up
    /// to FFFFF five, and anything higher six.
    /// </summary>
    private const int BmpMax = 0xFFFF;
    private const int SmpMax = 0xFFFFF;

    /// <summary>
    /// Returns "&lt;original&gt; (U+codepoints Name)" for
    /// <paramref name="emojiText"/>, with the name left out when none is
    /// known. Null or empty input returns an empty string.
    /// </summary>
    public static string FormatForensic(string? emojiText)
    {
        if (string.IsNullOrEmpty(emojiText))
        {
            // Null becomes an empty string while empty input is handed back unchanged, so callers
            // never receive null.
            return emojiText ?? string.Empty;
        }

        var codepoints = EnumerateCodepoints(emojiText);
        if (codepoints.Count == 0)
        {
            return emojiText;
        }

        // Both parts come from the same codepoint list, so every codepoint appears in the list
        // even when it has no name.
        var codepointList = FormatCodepointList(codepoints);
        var combinedName = BuildCombinedName(codepoints);

        // A name is appended only when one is found, e.g. a thumbs-up gives "👍 (U+1F44D THUMBS UP
        // SIGN)", while a codepoint missing from the table gives just the text and its U+ code in
        // parentheses.
        var builder = new StringBuilder();
        builder.Append(emojiText);
        builder.Append(" (");
        builder.Append(codepointList);
        if (!string.IsNullOrEmpty(combinedName))
        {
            builder.Append(' ');
            builder.Append(combinedName);
        }

        builder.Append(')');
        return builder.ToString();
    }

    /// <summary>
    /// Returns the Unicode name for a single codepoint, or null when it is
    /// not covered by the embedded table, the skin-tone modifiers, the
    /// presentation selectors or the zero-width joiner.
    /// </summary>
    public static string? GetName(int codepoint)
    {
        // The table is consulted first, so an entry there takes precedence over the checks below;
        // those checks only cover the skin-tone modifiers, the two selectors and the joiner.
        if (Names.TryGetValue(codepoint, out var name))
        {
            return name;
        }

        if (codepoint is >= SkinToneLightStart and <= SkinToneDarkEnd)
        {
            return codepoint switch
            {
                0x1F3FB => "LIGHT SKIN TONE",
                0x1F3FC => "MEDIUM-LIGHT SKIN TONE",
                0x1F3FD => "MEDIUM SKIN TONE",
                0x1F3FE => "MEDIUM-DARK SKIN TONE",
                0x1F3FF => "DARK SKIN TONE",
                _ => null,
            };
        }

        if (codepoint == VariationSelector16)
        {
            return "EMOJI PRESENTATION";
        }

        if (codepoint == VariationSelector15)
        {
            return "TEXT PRESENTATION";
        }

        if (codepoint == ZeroWidthJoiner)
        {
            return "ZERO WIDTH JOINER";
        }

        return null;
    }

    /// <summary>
    /// Walks the UTF-16 string and returns one int per codepoint: a surrogate pair counts once, and
    /// every other char counts as its own value, including an unpaired surrogate.
    /// </summary>
    private static List<int> EnumerateCodepoints(string text)
    {
        // The string length is an upper bound on the codepoint count, since each codepoint takes
        // one or two chars.
        var codepoints = new List<int>(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            // ConvertToUtf32 joins a high and low surrogate into one codepoint; a lone surrogate
            // is kept as its own code unit value.
            var codepoint = char.IsSurrogatePair(text, index) ? char.ConvertToUtf32(text, index) : text[index];
            codepoints.Add(codepoint);
            // Advances with the same test used above, so a pair is consumed whole; IsSurrogatePair
            // returns false at the last index rather than reading past the end.
            index += char.IsSurrogatePair(text, index) ? 2 : 1;
        }

        return codepoints;
    }

    private static string FormatCodepoint(int codepoint)
    {
        // Pads to four hex digits inside the Basic Multilingual Plane, five up to FFFFF and six
        // above, e.g. 0x2764 gives U+2764 and 0x1F44D gives U+1F44D.
        var width = codepoint <= BmpMax ? 4 : (codepoint <= SmpMax ? 5 : 6);
        return "U+" + codepoint.ToString("X" + width, CultureInfo.InvariantCulture);
    }

    private static string FormatCodepointList(List<int> codepoints)
    {
        var builder = new StringBuilder();
        for (var i = 0; i < codepoints.Count; i++)
        {
            // Codepoints are separated by single spaces, e.g. "U+2764 U+FE0F".
            if (i > 0)
            {
                builder.Append(' ');
            }

            builder.Append(FormatCodepoint(codepoints[i]));
        }

        return builder.ToString();
    }

    private static string BuildCombinedName(List<int> codepoints)
    {
        // A lone codepoint is named directly, so a bare selector or joiner still gets its own name
        // here, unlike in the loop below.
        if (codepoints.Count == 1)
        {
            return GetName(codepoints[0]) ?? string.Empty;
        }

        var components = new List<string>();
        foreach (var codepoint in codepoints)
        {
            // Inside a sequence the joiner and selectors are left out of the name list, but
            // skin-tone modifiers are kept, so U+1F44D U+1F3FD reads "THUMBS UP SIGN, MEDIUM SKIN
            // TONE".
            if (codepoint == ZeroWidthJoiner || codepoint == VariationSelector16 || codepoint == VariationSelector15)
            {
                continue;
            }

            // Codepoints with no known name are dropped without notice, so the name list can be
            // shorter than the sequence.
            var name = GetName(codepoint);
            if (!string.IsNullOrEmpty(name))
            {
                components.Add(name!);
            }
        }

        // With no named parts the label carries only the codepoints, and FormatForensic appends
        // nothing after them.
        if (components.Count == 0)
        {
            return string.Empty;
        }

        // Example: MAN, ZWJ, WOMAN, ZWJ, GIRL gives the components MAN, WOMAN and GIRL, the
        // category FAMILY, and the text "FAMILY: MAN, WOMAN, GIRL".
        var category = InferCategory(codepoints, components);
        var joinedNames = string.Join(", ", components);
        // Without a category the names are only joined with a comma and a space, e.g. U+2764
        // U+FE0F yields "HEAVY BLACK HEART".
        return string.IsNullOrEmpty(category) ? joinedNames : category + ": " + joinedNames;
    }

    /// <summary>
    /// Picks a group label from the component names, but only for sequences that contain a
    /// zero-width joiner; a sequence without one, such as a heart plus FE0F, gets no prefix.
    /// </summary>
    private static string? InferCategory(List<int> codepoints, List<string> componentNames)
    {
        if (!codepoints.Contains(ZeroWidthJoiner))
        {
            return null;
        }

        // Person names are counted by exact match, while heart and kiss are found as substrings,
        // so KISS MARK and FACE THROWING A KISS both set hasKiss, and every name containing HEART
        // sets hasHeart.
        var personCount = 0;
        var hasHeart = false;
        var hasKiss = false;
        foreach (var name in componentNames)
        {
            if (IsPersonName(name))
            {
                personCount++;
            }

            if (name.Contains("HEART", StringComparison.Ordinal))
            {
                hasHeart = true;
            }

            if (name.Contains("KISS", StringComparison.Ordinal))
            {
                hasKiss = true;
            }
        }

        // The order of tests matters: a sequence with both a kiss name and a heart name is
        // labelled KISS because this test comes first, e.g. WOMAN, HEAVY BLACK HEART, KISS MARK,
        // MAN gives KISS.
        if (personCount >= 2 && hasKiss)
        {
            return "KISS";
        }

        if (personCount >= 2 && hasHeart)
        {
            return "COUPLE WITH HEART";
        }

        // Two or more people with neither a heart nor a kiss fall back to FAMILY.
        if (personCount >= 2)
        {
            return "FAMILY";
        }

        // A single person joined to other parts is labelled PERSON; with no people the method
        // returns null and the names are shown without a prefix.
        if (personCount == 1)
        {
            return "PERSON";
        }

        return null;
    }

    /// <summary>
    /// Uses exact, case-sensitive comparison with the table names, so longer names that begin with
    /// PERSON, such as PERSON WITH FOLDED HANDS, are not counted as people.
    /// </summary>
    private static bool IsPersonName(string name)
    {
        return name == "MAN" || name == "WOMAN" || name == "BOY" || name == "GIRL"
            || name == "PERSON" || name == "ADULT" || name == "CHILD" || name == "BABY"
            || name == "OLDER MAN" || name == "OLDER WOMAN" || name == "OLDER PERSON";
    }

    // Unicode character names for commonly used emoji codepoints.
    // Skin-tone modifiers are handled in GetName rather than as
    // Dictionary entries.
    private static readonly Dictionary<int, string> Names = new()
    {
        // Hearts
        { 0x2764, "HEAVY BLACK HEART" },
        { 0x1F9E1, "ORANGE HEART" },
        { 0x1F49B, "YELLOW HEART" },
        { 0x1F49A, "GREEN HEART" },
        { 0x1F499, "BLUE HEART" },
        { 0x1F49C, "PURPLE HEART" },
        { 0x1F5A4, "BLACK HEART" },
        { 0x1F90D, "WHITE HEART" },
        { 0x1F90E, "BROWN HEART" },
        { 0x1F494, "BROKEN HEART" },
        { 0x2763, "HEAVY HEART EXCLAMATION MARK ORNAMENT" },
        { 0x1F495, "TWO HEARTS" },
        { 0x1F49E, "REVOLVING HEARTS" },
        { 0x1F493, "BEATING HEART" },
        { 0x1F497, "GROWING HEART" },
        { 0x1F496, "SPARKLING HEART" },
        { 0x1F498, "HEART WITH ARROW" },
        { 0x1F49D, "HEART WITH RIBBON" },
        { 0x1F49F, "HEART DECORATION" },
        { 0x2665, "BLACK HEART SUIT" },

        // Faces
        { 0x1F970, "SMILING FACE WITH SMILING EYES AND THREE HEARTS" },
        { 0x1F600, "GRINNING FACE" },
        { 0x1F601, "GRINNING FACE WITH SMILING EYES" },
        { 0x1F602, "FACE WITH TEARS OF JOY" },
        { 0x1F603, "SMILING FACE WITH OPEN MOUTH" },
        { 0x1F604, "SMILING FACE WITH OPEN MOUTH AND SMILING EYES" },
        { 0x1F605, "SMILING FACE WITH OPEN MOUTH AND COLD SWEAT" },
        { 0x1F606, "SMILING FACE WITH OPEN MOUTH AND TIGHTLY-CLOSED EYES" },
        { 0x1F923, "ROLLING ON THE FLOOR LAUGHING" },
        { 0x1F607, "SMILING FACE WITH HALO" },
        { 0x1F608, "SMILING FACE WITH HORNS" },
        { 0x1F609, "WINKING FACE" },
        { 0x1F60A, "SMILING FACE WITH SMILING EYES" },
        { 0x1F60B, "FACE SAVOURING DELICIOUS FOOD" },
        { 0x1F60D, "SMILING FACE WITH HEART-SHAPED EYES" },
        { 0x1F618, "FACE THROWING A KISS" },
        { 0x1F617, "KISSING FACE" },
        { 0x1F619, "KISSING FACE WITH SMILING EYES" },
        { 0x1F61A, "KISSING FACE WITH CLOSED EYES" },
        { 0x1F61C, "FACE WITH STUCK-OUT TONGUE AND WINKING EYE" },
        { 0x1F61D, "FACE WITH STUCK-OUT TONGUE AND TIGHTLY-CLOSED EYES" },
        { 0x1F60E, "SMILING FACE WITH SUNGLASSES" },
        { 0x1F914, "THINKING FACE" },
        { 0x1F615, "CONFUSED FACE" },
        { 0x1F622, "CRYING FACE" },
        { 0x1F62D, "LOUDLY CRYING FACE" },
        { 0x1F621, "POUTING FACE" },
        { 0x1F620, "ANGRY FACE" },
        { 0x1F92F, "SHOCKED FACE WITH EXPLODING HEAD" },
        { 0x1F92C, "FACE WITH SYMBOLS OVER MOUTH" },
        { 0x1F610, "NEUTRAL FACE" },
        { 0x1F611, "EXPRESSIONLESS FACE" },
        { 0x1F612, "UNAMUSED FACE" },
        { 0x1F644, "FACE WITH ROLLING EYES" },
        { 0x1F925, "LYING FACE" },
        { 0x1F92A, "GRINNING FACE WITH ONE LARGE AND ONE SMALL EYE" },
        { 0x1F928, "FACE WITH ONE EYEBROW RAISED" },
        { 0x1F97A, "FACE WITH PLEADING EYES" },
        { 0x1F62E, "FACE WITH OPEN MOUTH" },
        { 0x1F62F, "HUSHED FACE" },
        { 0x1F631, "FACE SCREAMING IN FEAR" },

        // Hand gestures
        { 0x1F44D, "THUMBS UP SIGN" },
        { 0x1F44E, "THUMBS DOWN SIGN" },
        { 0x1F44C, "OK HAND SIGN" },
        { 0x270C, "VICTORY HAND" },
        { 0x1F91E, "HAND WITH INDEX AND MIDDLE FINGERS CROSSED" },
        { 0x1F91F, "I LOVE YOU HAND SIGN" },
        { 0x1F918, "SIGN OF THE HORNS" },
        { 0x1F919, "CALL ME HAND" },
        { 0x1F448, "WHITE LEFT POINTING BACKHAND INDEX" },
        { 0x1F449, "WHITE RIGHT POINTING BACKHAND INDEX" },
        { 0x1F446, "WHITE UP POINTING BACKHAND INDEX" },
        { 0x1F447, "WHITE DOWN POINTING BACKHAND INDEX" },
        { 0x261D, "WHITE UP POINTING INDEX" },
        { 0x270B, "RAISED HAND" },
        { 0x1F91A, "RAISED BACK OF HAND" },
        { 0x1F590, "RAISED HAND WITH FINGERS SPLAYED" },
        { 0x1F596, "RAISED HAND WITH PART BETWEEN MIDDLE AND RING FINGERS" },
        { 0x1F44B, "WAVING HAND SIGN" },
        { 0x1F91D, "HANDSHAKE" },
        { 0x1F44F, "CLAPPING HANDS SIGN" },
        { 0x1F64C, "PERSON RAISING BOTH HANDS IN CELEBRATION" },
        { 0x1F932, "PALMS UP TOGETHER" },
        { 0x1F64F, "PERSON WITH FOLDED HANDS" },
        { 0x270A, "RAISED FIST" },
        { 0x1F44A, "FISTED HAND SIGN" },
        { 0x1F91B, "LEFT-FACING FIST" },
        { 0x1F91C, "RIGHT-FACING FIST" },
        { 0x1F4AA, "FLEXED BICEPS" },

        // Celebration / objects
        { 0x1F389, "PARTY POPPER" },
        { 0x1F38A, "CONFETTI BALL" },
        { 0x1F388, "BALLOON" },
        { 0x1F382, "BIRTHDAY CAKE" },
        { 0x1F381, "WRAPPED PRESENT" },
        { 0x2728, "SPARKLES" },
        { 0x1F386, "FIREWORKS" },
        { 0x1F387, "FIREWORK SPARKLER" },
        { 0x1FA85, "PIÑATA" },
        { 0x1F3B6, "MULTIPLE MUSICAL NOTES" },
        { 0x1F3B5, "MUSICAL NOTE" },
        { 0x1F973, "FACE WITH PARTY HORN AND PARTY HAT" },
        { 0x1F525, "FIRE" },
        { 0x1F4AF, "HUNDRED POINTS SYMBOL" },
        { 0x1F192, "SQUARED COOL" },
        { 0x2B50, "WHITE MEDIUM STAR" },
        { 0x1F31F, "GLOWING STAR" },
        { 0x26A1, "HIGH VOLTAGE SIGN" },
        { 0x2600, "BLACK SUN WITH RAYS" },
        { 0x1F308, "RAINBOW" },
        { 0x2601, "CLOUD" },
        { 0x2744, "SNOWFLAKE" },
        { 0x26C4, "SNOWMAN WITHOUT SNOW" },
        { 0x1F319, "CRESCENT MOON" },
        { 0x1F355, "SLICE OF PIZZA" },
        { 0x1F354, "HAMBURGER" },
        { 0x1F35F, "FRENCH FRIES" },
        { 0x1F370, "SHORTCAKE" },
        { 0x1F36A, "COOKIE" },
        { 0x2615, "HOT BEVERAGE" },
        { 0x1F37A, "BEER MUG" },
        { 0x1F37B, "CLINKING BEER MUGS" },
        { 0x1F942, "CLINKING GLASSES" },
        { 0x1F377, "WINE GLASS" },
        { 0x1F37E, "BOTTLE WITH POPPING CORK" },

        // Animals / food
        { 0x1F436, "DOG FACE" },
        { 0x1F431, "CAT FACE" },
        { 0x1F42D, "MOUSE FACE" },
        { 0x1F430, "RABBIT FACE" },
        { 0x1F98A, "FOX FACE" },
        { 0x1F43B, "BEAR FACE" },
        { 0x1F43C, "PANDA FACE" },
        { 0x1F984, "UNICORN FACE" },
        { 0x1F418, "ELEPHANT" },
        { 0x1F981, "LION FACE" },
        { 0x1F34E, "RED APPLE" },
        { 0x1F34C, "BANANA" },
        { 0x1F347, "GRAPES" },
        { 0x1F951, "AVOCADO" },
        { 0x1F955, "CARROT" },
        { 0x1F33D, "EAR OF MAIZE" },
        { 0x1F968, "PRETZEL" },
        { 0x1F950, "CROISSANT" },
        { 0x1F369, "DOUGHNUT" },
        { 0x1F366, "SOFT ICE CREAM" },
        { 0x1F367, "SHAVED ICE" },
        { 0x1F368, "ICE CREAM" },
        { 0x1F36D, "LOLLIPOP" },
        { 0x1F36B, "CHOCOLATE BAR" },
        { 0x1F36C, "CANDY" },

        // People / family
        { 0x1F468, "MAN" },
        { 0x1F469, "WOMAN" },
        { 0x1F466, "BOY" },
        { 0x1F467, "GIRL" },
        { 0x1F9D1, "PERSON" },
        { 0x1F9D2, "CHILD" },
        { 0x1F476, "BABY" },
        { 0x1F474, "OLDER MAN" },
        { 0x1F475, "OLDER WOMAN" },
        { 0x1F9D3, "OLDER PERSON" },

        // Symbols
        { 0x1F480, "SKULL" },
        { 0x1F47B, "GHOST" },
        { 0x1F47D, "EXTRATERRESTRIAL ALIEN" },
        { 0x1F916, "ROBOT FACE" },
        { 0x1F4A9, "PILE OF POO" },
        { 0x1F4A5, "COLLISION SYMBOL" },
        { 0x1F4A6, "SPLASHING SWEAT SYMBOL" },
        { 0x1F4A8, "DASH SYMBOL" },
        { 0x1F4AC, "SPEECH BALLOON" },
        { 0x1F4AD, "THOUGHT BALLOON" },
        { 0x1F440, "EYES" },
        { 0x1F441, "EYE" },
        { 0x1F442, "EAR" },
        { 0x1F444, "MOUTH" },
        { 0x1F48B, "KISS MARK" },
        { 0x2705, "WHITE HEAVY CHECK MARK" },
        { 0x274C, "CROSS MARK" },
        { 0x2753, "BLACK QUESTION MARK ORNAMENT" },
        { 0x2754, "WHITE QUESTION MARK ORNAMENT" },
        { 0x2755, "WHITE EXCLAMATION MARK ORNAMENT" },
        { 0x2757, "HEAVY EXCLAMATION MARK SYMBOL" },
        { 0x26A0, "WARNING SIGN" },
        { 0x1F6AB, "NO ENTRY SIGN" },
        { 0x1F195, "SQUARED NEW" },
        { 0x1F193, "SQUARED FREE" },
        { 0x1F197, "SQUARED OK" },
    };
}
