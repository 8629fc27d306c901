using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The shared, presentation-layer text logic for a message's visible body. Both
/// <see cref="WeltaVio.App.Client.Components.Messages.MessageThread"/> (the thread
/// bubble) and <see cref="MessageDateGrouper"/> (the transcript copy/export path) read the
/// same body, so the placeholder-stripping rule lives here exactly once rather than being
/// duplicated into each caller — which would otherwise drift the moment one of the two
/// copies changed and the copy/export path silently kept echoing the U+FFFC the thread
/// bubble had already stopped showing.
/// </summary>
internal static class MessageBodyText
{
    /// <summary>
    /// U+FFFC OBJECT REPLACEMENT CHARACTER — the inline-attachment placeholder
    /// <c>WeltaVio.Services.Helpers.AttributedBody.ExtractText</c> emits for an attachment with no
    /// adjacent caption text (the Core decoder pipeline lane's contract; never re-derived
    /// here).
    /// </summary>
    internal const char ObjectReplacementChar = '￼';

    /// <summary>
    /// The string form of the same placeholder, for the ordinal Replace below. It must stay the
    /// same character as ObjectReplacementChar.
    /// </summary>
    private static readonly string ObjectReplacement = '￼'.ToString();

    /// <summary>
    /// The message's visible body, never <see langword="null"/>: <see cref="MessageDto.Content"/>
    /// when it has real content, otherwise <see cref="MessageDto.DecodedText"/>, with the
    /// U+FFFC placeholder removed. A missing body is the attachment renderer's job to
    /// explain, never something the thread invents text for.
    /// </summary>
    internal static string Resolve(MessageDto message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return Resolve(message.Content, message.DecodedText);
    }

    /// <summary>
    /// The same rule as <see cref="Resolve(MessageDto)"/>, on the two raw properties alone,
    /// for a caller that does not hold the whole <see cref="MessageDto"/> (notably
    /// <see cref="WeltaVio.Core.Text.MessageTextFormatter.PlainTextForCopy"/>, which reads
    /// the same two properties off other document/row types that each carry their own
    /// sender/subject attribution a bare <see cref="MessageDto"/> cannot represent).
    /// </summary>
    internal static string Resolve(string? content, string? decodedText)
    {
        // Content wins whenever anything remains after stripping. A Content of only placeholders
        // and whitespace falls through to DecodedText.
        var fromContent = Strip(content);
        if (fromContent.Length > 0)
        {
            return fromContent;
        }

        var fromDecoded = Strip(decodedText);
        // Both empty after stripping yields the empty string, never null.
        return fromDecoded.Length > 0 ? fromDecoded : string.Empty;
    }

    internal static string Strip(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace(ObjectReplacement, string.Empty, StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// Whether this message reads as nothing but a URL and therefore renders as a
    /// <c>LinkPreviewComponent</c> card instead of escaped text (the
    /// <see cref="WeltaVio.Core.Messaging.LinkPreviewMetadata"/> lane's contract, consumed
    /// here and never re-derived).
    /// </summary>
    internal static bool IsUrlOnlyBody(MessageDto message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var body = Resolve(message);
        // A bare URL qualifies only when at least one preview field is non-empty. Without metadata
        // it stays ordinary text.
        return body.Length > 0
            && LooksLikeSingleUrl(body)
            && (!string.IsNullOrEmpty(message.LinkPreviewTitle)
                || !string.IsNullOrEmpty(message.LinkPreviewDescription)
                || !string.IsNullOrEmpty(message.LinkPreviewSiteName));
    }

    private static bool LooksLikeSingleUrl(string text)
        => !text.Any(char.IsWhiteSpace)
            && (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
}
