namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Outcome of checking one presented selection against stable grapheme boundaries (or rejecting it).
/// </summary>
internal readonly record struct RedactionSpanNormalization
{
    private RedactionSpanNormalization(
        bool accepted, int start, int length, string text, string? rejectionReason
    )
    {
        Accepted = accepted;
        Start = start;
        Length = length;
        Text = text;
        RejectionReason = rejectionReason;
    }

    /// <summary>
    /// True when a safe span could be produced; false when the selection has no safe interpretation.
    /// </summary>
    internal bool Accepted { get; }

    /// <summary>Zero-based body offset. Zero when rejected.</summary>
    internal int Start { get; }

    /// <summary>Length in characters. Zero when rejected.</summary>
    internal int Length { get; }

    /// <summary>The body substring. Empty when rejected.</summary>
    internal string Text { get; }

    /// <summary>The boundary reason, suitable for a status line. Null when accepted.</summary>
    internal string? RejectionReason { get; }

    /// <summary>A safe, normalized span exists.</summary>
    internal static RedactionSpanNormalization Accept(int start, int length, string text)
        => new(true, start, length, text, null);

    /// <summary>No safe span exists. Carries the reason, intended for a status line.</summary>
    internal static RedactionSpanNormalization Reject(string reason)
        => new(false, 0, 0, string.Empty, reason);
}
