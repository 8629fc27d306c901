namespace WeltaVio.Core.Models.Redaction;

// A message collapsed down to what the auto-redaction matcher reads.
// BodyText is what user-authored strings match against, and ReplyQuoteText
// carries the quoted reply text separately. Has no position fields.
public sealed record AutoRedactScannableMessage(
	string MessageId,
	string BodyText,
	string ReplyQuoteText);
