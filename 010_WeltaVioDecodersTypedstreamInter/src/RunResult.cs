namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Outcome of decoding a single attributed-string run payload (length-prefixed
/// NSString). Carries either the decoded text or a human-readable failure
/// reason.
/// </summary>
/// <param name="Text">Decoded string content; null when the run was malformed.</param>
/// <param name="FailureReason">
/// Human-readable description of why the run could not be decoded, or null
/// when decoding succeeded. Encoding failures begin with the prefix
/// <c>unknown nsstring encoding:</c>.
/// </param>
internal readonly record struct RunResult(string? Text, string? FailureReason);
