namespace WeltaVio.Core.Rendering;

/// <summary>
/// A sender-labelled bubble shell rendered in place of a message that could not be
/// reconstructed, carrying an optional layout fingerprint, recovered text,
/// diagnostic note and bundle label.
/// </summary>
public sealed record PlaceholderBubble(
    string MessageId,
    string Guid,
    DateTime Date,
    string SenderDisplay,
    bool IsOwn,
    string? LayoutFingerprint = null,
    string? RecoveredAscii = null,
    string? DiagnosticNote = null,
    string? BundleLabel = null) : ITemplateNode;
