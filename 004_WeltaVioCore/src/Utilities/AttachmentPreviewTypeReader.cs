using System.Text.Json;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Reads canonical Type values from persisted preview_attachment JSON. Used when bulk ingest
/// writes AttachmentCount before custom preview bytes can be queued for Type stamping.
/// </summary>
public static class AttachmentPreviewTypeReader
{
    /// <summary>
    /// Returns the shared Type across all valid attachment entries in the preview array. Entries
    /// without a readable Type property are skipped. Mixed kinds return "mixed". Missing Type
    /// values return null so callers can leave Attachment:/AttachmentType unlabeled or use a
    /// transport fallback instead of assuming a filename guess.
    /// </summary>
    public static string ReadDistinctType(
        string previewJson)
    {
        if (string.IsNullOrWhiteSpace(previewJson))
        {
            return null;
        }

        JsonElement root;

        try
        {
            using var document = JsonDocument.Parse(previewJson);
            // Clone copies the root out of the document, so it stays usable after the using
            // disposes the document.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return previewJson.Trim();
        }

        if (root.ValueKind != JsonValueKind.Array)
        {
            // A bare JSON string is taken as the type itself; numbers, objects, null and booleans
            // give null.
            return root.ValueKind == JsonValueKind.String
                ? root.GetString()
                : null;
        }

        string first = null;

        foreach (var element in root.EnumerateArray())
        {
            // Non-object entries and entries whose Type is missing or not a string are skipped
            // rather than failing the whole array.
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty("Type", out var type) ||
                type.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = type.GetString();

            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // The comparison ignores case, so "Image" and "image" count as one kind, and the
            // casing of the first entry is what is returned.
            if (first == null)
            {
                first = value;
            }
            else if (!string.Equals(first, value, StringComparison.OrdinalIgnoreCase))
            {
                return AttachmentPreviewLabeler.TypeMixed;
            }
        }

        // Null when no entry carried a usable Type, including an empty array.
        return first;
    }
}
