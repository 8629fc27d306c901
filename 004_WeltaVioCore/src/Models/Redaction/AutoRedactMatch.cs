namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// A single detected occurrence of a sensitive string inside a chat's
/// plaintext.
/// </summary>
/// <param name="StringId">Catalog id of the matched SensitiveString/Section.</param>
/// <param name="MessageId">Message the match lives in.</param>
/// <param name="Start">Inclusive character offset into the message plaintext.</param>
/// <param name="End">Exclusive character offset into the message plaintext.</param>
/// <param name="Source">Where the match originated.</param>
public sealed record AutoRedactMatch(
    string StringId,
    string MessageId,
    int Start,
    int End,
    AutoRedactMatchSource Source);
