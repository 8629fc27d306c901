namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Frontend-side text payload paired with a message id, used as the input
/// shape to the redaction scans.
///
/// <para>
/// The <see cref="ReplyQuoteText"/> field carries the quoted / reply-to
/// text when the message has one. The field is optional
/// (null / empty) for callers with no quote context.
/// </para>
/// </summary>
public sealed record RedactionMessageBody(
    string MessageId,
    string BodyText,
    string? ReplyQuoteText = null);
