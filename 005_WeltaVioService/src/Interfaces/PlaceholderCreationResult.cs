namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Result of a bulk placeholder-creation pass.
/// <see cref="Created"/> counts placeholders that were created;
/// <see cref="Skipped"/> counts entries that were skipped.
/// </summary>
public record PlaceholderCreationResult(int Created, int Skipped);
