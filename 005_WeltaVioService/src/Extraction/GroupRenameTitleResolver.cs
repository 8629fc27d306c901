/*
 * Reads each chat's most recent naming event from the iOS message tables and maps the chat row ID
 * to its latest title or to a removed-name state. One query runs, and each result row becomes one
 * dictionary entry.
 */
using Microsoft.Data.Sqlite;

using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.Extraction;

internal static class GroupRenameTitleResolver
{
    /// <summary>
    /// SQLite fills a bare column beside MAX() from the row holding that maximum, so GroupTitle
    /// comes from each chat's latest matching message.
    /// </summary>
    private const string LatestNamingEventsSql = """
        SELECT
            cmj.chat_id AS ChatRowId,
            m.group_title AS GroupTitle,
            MAX(m.date) AS LatestDate
        FROM ios_message m
        JOIN ios_chat_message_join cmj ON cmj.message_id = m.ROWID
        WHERE m.item_type = 2
          AND m.group_action_type = 0
        GROUP BY cmj.chat_id
        """;

    public static async Task<IReadOnlyDictionary<long, GroupNamingState>> LoadLatestNamingStatesAsync(
        SqliteConnection iosDb,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(iosDb);

        var states = new Dictionary<long, GroupNamingState>();

        using var command = new SqliteCommand(LatestNamingEventsSql, iosDb);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            var chatRowId = reader.GetRequired<long>("ChatRowId");
            var title = reader.Get<string?>("GroupTitle");

            // A null, empty or whitespace-only title, such as "  ", is recorded as a removed name
            // with no title kept.
            states[chatRowId] = string.IsNullOrWhiteSpace(title)
                ? new GroupNamingState(null, NameRemoved: true)
                : new GroupNamingState(title, NameRemoved: false);
        }

        return states;
    }

    public readonly record struct GroupNamingState(string? Title, bool NameRemoved);
}
