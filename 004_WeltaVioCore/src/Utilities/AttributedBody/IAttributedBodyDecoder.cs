namespace WeltaVio.Core.Utilities.AttributedBody;

/// <summary>
/// Read-only inspector for the iOS <c>attributedBody</c> BLOB. Implementations must never throw — every failure path lands in <see cref="DecodeResult"/> so callers can downgrade gracefully on a single bad row. Decoded email addresses, phone numbers, and member-change readings live in dedicated properties so downstream handle / URL / participant code can reference identity without re-running detection.
/// </summary>
public interface IAttributedBodyDecoder
{
    /// <summary>
    /// Identifies the decoder implementation, so stored decode results can be tied to the version
    /// that produced them.
    /// </summary>
    string Version { get; }
    /// <summary>
    /// Must never throw; malformed input comes back as a failure in DecodeResult so one bad row
    /// does not stop the batch.
    /// </summary>
    DecodeResult Decode(byte[] attributedBody);
}
