/*
 * Turns the poll JSON stored on a message into a title and a list of options with vote counts.
 * Parsing never fails: blank input, a non-object root or malformed JSON all produce a shared empty
 * model, and bad fields inside an option fall back to defaults.
 */
using System.Text.Json;

namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

/// <summary>One option of a poll, with its current vote count.</summary>
internal readonly record struct PollOption(string Text, int Votes);

/// <summary>
/// A lenient parse of <see cref="WeltaVio.Core.Models.Dtos.MessageDto.PollData"/>
/// (<c>{ "title": …, "options": [{ "text": …, "votes": n }, …] }</c>).
/// </summary>
internal sealed record MessagePollModel(string? Title, IReadOnlyList<PollOption> Options)
{
    /// <summary>
    /// A single shared result for unusable input, with a null title and no options.
    /// </summary>
    private static readonly MessagePollModel Empty = new(null, Array.Empty<PollOption>());

    /// <summary>
    /// Sums the clamped counts; options voted 3 and 2 give 5, and an empty model gives 0.
    /// </summary>
    internal int TotalVotes => Options.Sum(o => o.Votes);

    internal static MessagePollModel Parse(string? pollData)
    {
        if (string.IsNullOrWhiteSpace(pollData))
        {
            return Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(pollData);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Empty;
            }

            var title = root.TryGetProperty("title", out var titleElement) && titleElement.ValueKind == JsonValueKind.String
                ? titleElement.GetString()
                : null;

            var options = new List<PollOption>();
            if (root.TryGetProperty("options", out var optionsElement) && optionsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var option in optionsElement.EnumerateArray())
                {
                    // Non-object entries are skipped, so Options can be shorter than the JSON
                    // array.
                    if (option.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var text = option.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                        ? textElement.GetString() ?? string.Empty
                        : string.Empty;
                    // Votes must be a JSON number that fits in an int; -4 becomes 0, while 2.5 or
                    // the string "3" fall back to 0.
                    var votes = option.TryGetProperty("votes", out var votesElement) && votesElement.ValueKind == JsonValueKind.Number && votesElement.TryGetInt32(out var votesValue)
                        ? Math.Max(0, votesValue)
                        : 0;
                    options.Add(new PollOption(text, votes));
                }
            }

            return new MessagePollModel(title, options);
        }
        catch (JsonException)
        {
            // Malformed JSON yields the empty model instead of a partial one.
            return Empty;
        }
    }
}
