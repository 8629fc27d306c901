namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// The redaction-action menu's label/name strings, extracted as pure constants so they can be tested
/// without rendering.
/// </summary>
internal static class RedactionActionLabels
{
    /// <summary>
    /// The limit counts UTF-16 chars, not graphemes. A cut at this length can split a surrogate
    /// pair or a combining sequence.
    /// </summary>
    internal const int EveryOccurrenceLabelMaxChars = 30;

    internal const string RedactSelectionLabel = "Redact this selection";

    internal const string RedactSelectionAccessibleName = "Redact only this selection";

    internal const string RedactEveryOccurrenceAccessibleName =
        "Redact all occurrences of the selected text in this chat";

    internal const string RedactEveryOccurrenceEmptyLabel = "Redact all occurrences in this chat…";

    /// <summary>
    /// The every-occurrence VISIBLE label. A selection longer than
    /// <see cref="EveryOccurrenceLabelMaxChars"/> is truncated with an ellipsis.
    /// </summary>
    /// <param name="selectedText">The normalized selection.</param>
    internal static string RedactEveryOccurrenceLabel(string? selectedText)
    {
        if (string.IsNullOrEmpty(selectedText))
        {
            return RedactEveryOccurrenceEmptyLabel;
        }

        // With the 30-char limit, a 45-char selection shows its first 30 chars plus "…", giving 31
        // chars between the quotes.
        var shown = selectedText!.Length > EveryOccurrenceLabelMaxChars
            ? selectedText[..EveryOccurrenceLabelMaxChars] + "…"
            : selectedText;
        return $"Redact all \"{shown}\" in this chat…";
    }
}
