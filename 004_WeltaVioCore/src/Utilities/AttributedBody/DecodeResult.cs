namespace WeltaVio.Core.Utilities.AttributedBody;

/// <summary>
/// Result of a single <see cref="IAttributedBodyDecoder"/> attempt against an
/// <c>attributedBody</c> BLOB. <see cref="Text"/> is null when no text could be recovered.
/// </summary>
public readonly record struct DecodeResult(
    string? Text,
    DecodeFormat Format,
    string? FailureReason = null);
