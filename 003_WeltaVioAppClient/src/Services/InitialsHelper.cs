/*
 * Turns a display name into uppercase initials: first letters of its first and last
 * space-separated words, one letter for one word, "?" when blank.
 */
namespace WeltaVio.App.Client.Services;

internal static class InitialsHelper
{
    internal const string Unknown = "?";

    internal static string From(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return Unknown;

        var parts = displayName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // For example, "ada de lovelace" gives "AL", because middle words are skipped.
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();

        return parts[0][0].ToString().ToUpperInvariant();
    }
}
