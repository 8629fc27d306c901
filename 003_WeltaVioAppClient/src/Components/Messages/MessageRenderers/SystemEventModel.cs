/*
 * Builds a group event model from a message, pairing a kind taken from GroupEventType with a
 * subject text read from GroupEventData. The subject is read from a JSON string, from the first
 * matching string property of a JSON object, or from the raw text when the data is not valid JSON.
 */
using System.Text.Json;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

internal enum GroupEventKind
{
    Unknown,
    NameChange,
    MemberAdded,
    MemberRemoved,
}

internal sealed record SystemEventModel(GroupEventKind Kind, string? Subject)
{
    /// <summary>
    /// GroupEventType values 0, 1 and 2 map to named kinds; null or any other value gives Unknown.
    /// </summary>
    internal static SystemEventModel From(MessageDto message)
        => new(
            message.GroupEventType switch
            {
                0 => GroupEventKind.NameChange,
                1 => GroupEventKind.MemberAdded,
                2 => GroupEventKind.MemberRemoved,
                _ => GroupEventKind.Unknown,
            },
            ExtractSubject(message.GroupEventData));

    private static string? ExtractSubject(string? groupEventData)
    {
        if (string.IsNullOrWhiteSpace(groupEventData))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(groupEventData);
            var root = document.RootElement;
            // A JSON string root gives its value; arrays, numbers and other root kinds give null.
            return root.ValueKind switch
            {
                JsonValueKind.String => root.GetString(),
                JsonValueKind.Object => FirstStringProperty(root, "name", "value", "displayName", "newName"),
                _ => null,
            };
        }
        catch (JsonException)
        {
            // Data that is not valid JSON is returned as-is, so plain text becomes the subject.
            return groupEventData;
        }
    }

    private static string? FirstStringProperty(JsonElement obj, params string[] names)
    {
        // The order of the names sets priority: when an object has both name and newName, name
        // wins.
        foreach (var name in names)
        {
            if (obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString()!;
            }
        }

        return null;
    }
}
