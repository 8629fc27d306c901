namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Message text handed to the auto-redaction scan: the message id, the body text
/// and the reply-quote text.
/// </summary>
public sealed record AutoRedactScannableMessageDto(
   string MessageId,
   string BodyText,
   string ReplyQuoteText);

/// <summary>
/// One auto-redaction match that still awaits the caller's confirmation, with the
/// pattern, its matching options and the number of matches found.
/// </summary>
public sealed record UnsettledAutoRedactMatchDto(
   string StringId,
   string Pattern,
   bool WholeWord,
   bool CaseInsensitive,
   int MatchCount);
