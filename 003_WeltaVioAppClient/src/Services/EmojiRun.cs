namespace WeltaVio.App.Client.Services;

/// <summary>
/// A maximal run of text that is uniformly emoji (<c>IsEmoji = true</c>) or
/// uniformly not (<c>false</c>).
/// </summary>
internal readonly record struct EmojiRun(string Text, bool IsEmoji);

/// <summary>
/// Splits text into maximal runs of emoji vs. non-emoji.
/// </summary>
internal static class EmojiRunSplitter
{
    /// <summary>
    /// Returns an empty list for null or empty input; otherwise it returns at least one run, and
    /// the runs concatenate back to the input.
    /// </summary>
    internal static IReadOnlyList<EmojiRun> Split(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<EmojiRun>();
        }

        var runs = new List<EmojiRun>();
        var runStart = 0;
        // The value stays null until the first code point sets the run kind, so no empty leading
        // run is emitted.
        bool? current = null;

        for (var i = 0; i < text.Length;)
        {
            // A surrogate pair is advanced as one unit so a split is never placed between its
            // halves.
            var step = char.IsSurrogatePair(text, i) ? 2 : 1;
            // For a lone surrogate ConvertToUtf32 throws instead of classifying it.
            var emoji = IsEmojiPresentation(char.ConvertToUtf32(text, i));

            if (current == null)
            {
                current = emoji;
            }
            else if (emoji != current.Value)
            {
                runs.Add(new EmojiRun(text[runStart..i], current.Value));
                runStart = i;
                current = emoji;
            }

            i += step;
        }

        // Flushes the final run; current is non-null here because the text was non-empty and the
        // loop ran at least once.
        runs.Add(new EmojiRun(text[runStart..], current!.Value));
        return runs;
    }

    /// <summary>
    /// Emoji-presentation test over the emoji pictograph blocks plus the large
    /// black and white squares. Operates on the full code point so
    /// surrogate-pair emoji are caught.
    /// </summary>
    private static bool IsEmojiPresentation(int codePoint) =>
        codePoint is
            0x2B1B or 0x2B1C
            or >= 0x1F300 and <= 0x1F5FF
            or >= 0x1F600 and <= 0x1F64F
            or >= 0x1F680 and <= 0x1F6FF
            or >= 0x1F7E0 and <= 0x1F7EB
            or >= 0x1F900 and <= 0x1F9FF
            or >= 0x1FA70 and <= 0x1FAFF;
}
