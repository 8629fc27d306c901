using Microsoft.Data.Sqlite;
using WeltaVio.Core.IPC.Messages.Requests;
using System.Linq;
using System.Text;

namespace WeltaVio.Service.Repositories.Queries;

/// <summary>
/// Query implementation for fetching the total count of chats.
/// </summary>
public class GetChatCountQuery : CountQuery
{
    private readonly SearchScope _searchScope;
    private readonly string? _searchFilter;
    private readonly DateTime? _windowStart;
    private readonly bool _invertWindow;
    private readonly bool _excludeFullyDeletedChats;

    /// <summary>
    /// The projection replaces COUNT(*), letting a subclass reuse the same filters to compute
    /// another aggregate.
    /// </summary>
    public GetChatCountQuery(GetChatCountRequest request, string? projection = null) : base(request, $"SELECT {projection ?? "COUNT(*)"} FROM vw_ChatWithDisplayName v", "v.DisplayName")
    {
        _searchScope = request.SearchScope;
        _searchFilter = request.SearchFilter;
        _windowStart = request.WindowStart;
        _invertWindow = request.InvertWindow;
        _excludeFullyDeletedChats = request.ExcludeFullyDeletedChats;

        // Built the same way as in GetPagedChatsQuery so the count matches the paged list.
        var conditions = new System.Collections.Generic.List<string>();
        if (request.ExcludeFullyDeletedChats) conditions.Add("v.MessageCount > 0");
        if (request.ExcludeUnknown) conditions.Add("v.HasContact = 1");
        if (conditions.Count > 0)
            request.WhereClause = string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Extra AND-clause restricting chats to the requested activity window, or empty
    /// when the request has no window set. Both the normal and search-scoped paths
    /// share this.
    /// </summary>
    protected string WindowClause => _windowStart is not null
        ? (_invertWindow
            ? MessageQueryRepository.ChatDormantClauseFor(_excludeFullyDeletedChats)
            : MessageQueryRepository.ChatWindowClauseFor(_excludeFullyDeletedChats))
        : string.Empty;

    protected void BindWindow(SqliteCommand command)
    {
        if (_windowStart is not null)
            command.Parameters.AddWithValue("@WindowStart", MessageQueryRepository.FormatChatDateBound(_windowStart));
    }

    public override SqliteCommand GetCommand(SqliteConnection conn)
    {
        // Normal path: fall back to base when search is not active
        if (string.IsNullOrWhiteSpace(_searchFilter))
        {
            // The window clause is appended after the base command text, so it assumes that text
            // ends inside a WHERE.
            var baseCmd = base.GetCommand(conn);
            baseCmd.CommandText += WindowClause; // AND …
            BindWindow(baseCmd);
            return baseCmd;
        }

        // Both the search column and the where clause are placed into the SQL as text, so each is
        // checked against the allowlists first.
        QueryAllowlists.RequireSearchCol(_searchCol);
        QueryAllowlists.RequireWhereClause(Request.WhereClause);

        var sql = new StringBuilder(_baseQuery);
        var hasFilter = !string.IsNullOrWhiteSpace(Request.WhereClause);
        // "WHERE 1=1" lets every later condition start with AND whether or not a filter is
        // present.
        sql.Append("\n            WHERE 1=1");
        if (hasFilter)
        {
            sql.Append("\n            AND ");
            sql.Append(Request.WhereClause);
        }
        sql.Append("\n            AND (");
        sql.Append(_searchCol);
        sql.Append(" LIKE @SearchFilter OR ");
        // As in the paged list: a participant identifier matches in either scope.
        sql.Append(MessageQueryRepository.ChatIdentifierMatchExistsClause);
        // In content scope only, a chat also matches when any non-deleted message in it matches the
        // full-text query.
        if (_searchScope == SearchScope.Content)
            sql.Append(" OR v.ChatId IN (SELECT m2.ChatId FROM Messages_fts fts2 JOIN Messages m2 ON m2.MessageId = fts2.MessageId WHERE m2.IsDeleted = 0 AND fts2.Messages_fts MATCH @FtsQuery)");
        sql.Append(")");
        sql.Append(WindowClause);

        var command = new SqliteCommand(sql.ToString(), conn);
        // The name match uses LIKE with % wrapping, while the content-scope message match uses the
        // FTS query built from the same text.
        command.Parameters.AddWithValue("@SearchFilter", $"%{_searchFilter}%");
        if (_searchScope == SearchScope.Content)
            command.Parameters.AddWithValue("@FtsQuery", MessageQueryRepository.BuildFtsQueryPublic(_searchFilter!));
        BindWindow(command);
        return command;
    }
}

/// <summary>
/// Chat-count query variant that returns MIN(LastMessageDate) over the same filtered chat
/// set as <see cref="GetChatCountQuery"/>, for setting a from-date picker's lower bound.
/// </summary>
public class EarliestChatDateQuery : GetChatCountQuery
{
    /// <summary>
    /// MIN over no rows gives NULL, so callers must handle an empty filtered set.
    /// </summary>
    public EarliestChatDateQuery(GetChatCountRequest request) : base(request, "MIN(v.LastMessageDate)") { }
}
