/*
 * Immutable value type that ties a message and its chat to a resolution kind, a layout fingerprint
 * and a note; IosGuid defaults to null when omitted.
 */
namespace WeltaVio.Service.Extraction;

public readonly record struct MessageIntegrityRecord(
    string MessageId,
    string ChatId,
    ResolutionKind Kind,
    string LayoutFingerprint,
    string DiagnosticNote,
    string? IosGuid = null);
