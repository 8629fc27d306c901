namespace WeltaVio.Core.Models;

/// <summary>
/// A <see cref="MessageIntegrity"/> record + the raw attributedBody blob
/// from the messages row, for consumers that need to re-interpret ghost
/// bodies in light of newer parsing rules. Returned by
/// <c>IMessageIntegrityRepository.GetByExtractionWithGhostBodiesAsync</c>.
/// </summary>
public sealed record MessageIntegrityWithBody
{
    /// <summary>
    /// The blob is carried raw alongside the record so ghost bodies can be parsed again under newer
    /// rules without reloading the messages row.
    /// </summary>
    public required MessageIntegrity Integrity { get; init; }
    public required byte[] AttributedBody { get; init; }
    /// <summary>
    /// Taken from the messages row with the body, separate from Integrity.DiscoveredAt.
    /// </summary>
    public required DateTime MessageDate { get; init; }
    public required bool IsSent { get; init; }
    public string? BalloonBundleId { get; init; }
}
