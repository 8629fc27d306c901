using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Rendering;
using WeltaVio.Service.Models;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Builds the PNG bitmaps of the reaction pills of a page of messages: pill key → PNG, per message.
/// An emoji key is drawn as a glyph; a Genmoji key ("🌟 description") gets the Genmoji image
/// attached to the reaction message. Classic tapback keys (love, like…) and keys with no image get
/// no entry, so readers fall back to the text glyph. Bitmaps are kept for the life of the process.
/// </summary>
internal static class ReactionPillCache
{
    private const int PillHeightPx = 64;
    private const int MaxCachedGenmoji = 512;
    private const string GenmojiPrefix = "🌟 ";
    private const int GenmojiReactionType = 2007;

    private static readonly ConcurrentDictionary<string, byte[]?> GenmojiByFile = new(StringComparer.Ordinal);

    public static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, byte[]>>> BuildPillsForMessagesAsync(
        SqliteConnection connection,
        IReadOnlyList<MessageData> messages,
        CancellationToken cancellationToken,
        ILogger logger)
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, byte[]>>(StringComparer.Ordinal);
        foreach (var message in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var keys = ReadKeys(message.ReactionSummary, logger, message.MessageId);
            var pills = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                byte[]? png = key.StartsWith(GenmojiPrefix, StringComparison.Ordinal)
                    ? await GenmojiPngAsync(connection, message.IosGuid, key[GenmojiPrefix.Length..], cancellationToken)
                    : TapbackLabelRasterizer.IsStandardTapback(key) ? null : EmojiPngRasterizer.Rasterize(key, PillHeightPx);
                if (png is { Length: > 0 })
                {
                    pills[key] = png;
                }
            }

            if (pills.Count > 0)
            {
                result[message.MessageId] = pills;
            }
        }

        return result;
    }

    private static IEnumerable<string> ReadKeys(string? reactionSummary, ILogger logger, string messageId)
    {
        if (string.IsNullOrWhiteSpace(reactionSummary))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(reactionSummary)?.Keys ?? Enumerable.Empty<string>();
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Unreadable ReactionSummary on message {MessageId}", messageId);
            return [];
        }
    }

    private static async Task<byte[]?> GenmojiPngAsync(SqliteConnection connection, string? parentGuid, string description,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(parentGuid))
        {
            return null;
        }

        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT a.FilePath
            FROM Messages r
            JOIN Attachments a ON a.MessageId = r.IosGuid
            WHERE r.AssociatedMessageType = @type
              AND r.IsDeleted = 0
              AND a.EmojiImageShortDescription = @description
              AND (r.AssociatedMessageGuid = @parentGuid
                   OR r.AssociatedMessageGuid LIKE '%/' || @parentGuid
                   OR r.AssociatedMessageGuid LIKE '%:' || @parentGuid)
              AND a.FilePath IS NOT NULL
            LIMIT 1";
        command.Parameters.AddWithValue("@type", GenmojiReactionType);
        command.Parameters.AddWithValue("@description", description);
        command.Parameters.AddWithValue("@parentGuid", parentGuid);
        if (await command.ExecuteScalarAsync(cancellationToken) is not string filePath || !File.Exists(filePath))
        {
            return null;
        }

        if (GenmojiByFile.TryGetValue(filePath, out var cached))
        {
            return cached;
        }

        if (GenmojiByFile.Count >= MaxCachedGenmoji)
        {
            GenmojiByFile.Clear();
        }

        var png = WicImageRasterizer.RasterizeToPng(await File.ReadAllBytesAsync(filePath, cancellationToken), PillHeightPx);
        GenmojiByFile[filePath] = png;
        return png;
    }
}
