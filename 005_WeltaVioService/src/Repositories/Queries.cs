using Microsoft.Data.Sqlite;
using WeltaVio.Core.IPC.Messages.Requests;
using System.Text;

namespace WeltaVio.Service.Repositories;

internal static class QueryAllowlists
{
    /// <summary>
    /// Each entry is inlined verbatim after ORDER BY, so an entry may carry its own direction,
    /// collation and tie-breaker. Matching is ordinal and exact, so extra spaces or different
    /// casing are rejected.
    /// </summary>
    internal static readonly HashSet<string> SortCols = new(StringComparer.Ordinal)
    {
        "DisplayName COLLATE NOCASE, ChatId",
        "LastMessageDate DESC",
    };

    /// <summary>
    /// Inlined verbatim before LIKE in both paged and count queries; the "v." alias must exist in
    /// every base query that uses it.
    /// </summary>
    internal static readonly HashSet<string> SearchCols = new(StringComparer.Ordinal)
    {
        "v.DisplayName",
    };

    internal static readonly HashSet<string> IdColumns = new(StringComparer.Ordinal)
    {
        "ChatId",
    };

    /// <summary>
    /// Allowed `WhereClause` conjuncts. The PagedQuery.GetCommand builder
    /// inlines the value raw between `WHERE 1=1` and the rest. A request
    /// that manages to send a payload that isn't one of these strings
    /// would let the attacker append arbitrary SQL — so the inlined-SQL
    /// path is now strictly closed. Add to this set when adding a new
    /// screen that needs a custom filter.
    /// </summary>
    internal static readonly HashSet<string> WhereConjuncts = new(StringComparer.Ordinal)
    {
        "v.MessageCount > 0",
        "v.HasContact = 1",
    };

    /// <summary>
    /// Null, empty and whitespace are rejected because the paged builder always emits ORDER BY and
    /// needs a column list after it.
    /// </summary>
    internal static void RequireSortCols(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !SortCols.Contains(value))
        {
            throw new ArgumentException($"SortCols value is not in the allowlist: '{value}'", nameof(value));
        }
    }

    internal static void RequireSearchCol(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !SearchCols.Contains(value))
        {
            throw new ArgumentException($"Search column is not in the allowlist: '{value}'", nameof(value));
        }
    }

    internal static void RequireIdColumn(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IdColumns.Contains(value))
        {
            throw new ArgumentException($"IdColumn is not in the allowlist: '{value}'", nameof(value));
        }
    }

    /// <summary>
    /// Null and whitespace pass here, unlike the other gates, because both builders skip the AND
    /// when the clause is blank.
    /// </summary>
    internal static void RequireWhereClause(string value)
    {
        // Empty / whitespace is the "no filter" case and is skipped by the
        // builders, so it is allowed through here.
        if (string.IsNullOrWhiteSpace(value)) return;

        // The builders insert the conjunct verbatim. Accept either a
        // single conjunct or an "X AND Y" combination — but each side
        // has to match exactly.
        var parts = value.Split(" AND ", StringSplitOptions.None);
        // The split is case-sensitive on " AND ", so "x and y" stays one part and fails the
        // lookup. Repeated conjuncts such as "A AND A" pass.
        foreach (var raw in parts)
        {
            // Trimming lets extra spaces around each conjunct through, but inner spacing must
            // still match an entry exactly.
            var trimmed = raw.Trim();
            if (!WhereConjuncts.Contains(trimmed))
            {
                throw new ArgumentException($"WhereClause conjunct is not in the allowlist: '{trimmed}'", nameof(value));
            }
        }
    }
}

/// <summary>
/// Holds the request and the SELECT text that a derived query appends its WHERE, ORDER BY and LIMIT
/// clauses to. The base query must not end in a WHERE clause of its own.
/// </summary>
public class QueryBase<TResult>
{
    public DeviceQueryRequest Request { get; private set; }

    protected string _baseQuery;

    public QueryBase(DeviceQueryRequest request, string baseQuery)
    {
        Request = request;
        _baseQuery = baseQuery;
    }

    public virtual TResult MapResult(SqliteDataReader reader)
    {
        throw new NotSupportedException("Derived queries must override MapResult.");
    }

    public virtual SqliteCommand GetCommand(SqliteConnection conn)
    {
        throw new NotSupportedException("Derived queries must override GetCommand.");
    }
}

public class ByIdQuery<TResult> : QueryBase<TResult>
{
    public ByIdQuery(QueryByIdRequest request, string baseQuery) : base(request, baseQuery)
    {
        // Validate eagerly so the offending caller's stack trace is the
        // one that surfaces, not whatever frame first asks for the
        // command.
        QueryAllowlists.RequireIdColumn(request.IdColumn);
    }

    /// <summary>
    /// Hides the base Request with the narrower type; the cast always succeeds because the only
    /// constructor takes a QueryByIdRequest.
    /// </summary>
    public new QueryByIdRequest Request { get { return (QueryByIdRequest)base.Request; } }

    public override SqliteCommand GetCommand(SqliteConnection conn)
    {
        // Defense in depth: even if a future change moves around how the
        // request is constructed, the column still goes through the same
        // gate before it's inlined here.
        QueryAllowlists.RequireIdColumn(Request.IdColumn);

        var query = new StringBuilder(_baseQuery);

        // The base query must not already contain WHERE, because this appends one unconditionally.
        query.Append("\n            WHERE ");
        query.Append(Request.IdColumn);
        query.Append("=@Id");

        var command = new SqliteCommand(query.ToString(), conn);
        command.Parameters.AddWithValue("@Id", Request.Id);

        return command;
    }
}

public class PagedQuery<TResult> : QueryBase<TResult>
{
    protected string _searchCol;

    public PagedQuery(PagedQueryRequest request, string baseQuery, string searchCol) : base(request, baseQuery)
    {
        QueryAllowlists.RequireSearchCol(searchCol);
        _searchCol = searchCol;
    }

    /// <summary>
    /// The cast always succeeds because the only constructor takes a PagedQueryRequest.
    /// </summary>
    public new PagedQueryRequest Request { get { return (PagedQueryRequest)base.Request; } }

    // Note: Sub classes will have to create their own data models in their
    // own repositories.
    public override SqliteCommand GetCommand(SqliteConnection conn)
    {
        // Same defense-in-depth checks as ByIdQuery.GetCommand — they
        // catch the case where a caller mutates _searchCol via reflection
        // or builds Request via a non-validating path.
        QueryAllowlists.RequireSearchCol(_searchCol);
        // Run before anything is appended, so a rejected value never reaches the builder.
        QueryAllowlists.RequireWhereClause(Request.WhereClause);
        QueryAllowlists.RequireSortCols(Request.SortCols);

        var query = new StringBuilder(_baseQuery);

        bool hasWhereClause = !string.IsNullOrWhiteSpace(Request.WhereClause);
        bool hasSearchFilter = !string.IsNullOrWhiteSpace(Request.SearchFilter);

        // "1=1" lets each optional filter start with AND whatever combination is present.
        query.Append("\n            WHERE 1=1");

        if (hasWhereClause)
        {
            query.Append("\n            AND ");
            query.Append(Request.WhereClause);
        }

        if (hasSearchFilter)
        {
            query.Append("\n            AND ");
            query.Append(_searchCol);
            query.Append(" LIKE @SearchFilter");
        }

        // The sort list goes after every WHERE conjunct and before LIMIT, as SQLite's grammar
        // requires.
        query.Append("\n            ORDER BY ");
        query.Append(Request.SortCols);
        query.Append("\n            LIMIT @Limit");
        query.Append("\n            OFFSET @Offset;");

        var command = new SqliteCommand(query.ToString(), conn);
        command.Parameters.AddWithValue("@Limit", Request.PageSize);
        // Offset is rows skipped, not pages: page 3 at 25 rows gives OFFSET 75. The product is int
        // and can overflow for very large page indexes.
        command.Parameters.AddWithValue("@Offset", Request.PageIndex * Request.PageSize);

        if (hasSearchFilter)
        {
            // The filter is wrapped for a substring match, so % and _ typed by the user act as
            // wildcards. SQLite's LIKE ignores case only for ASCII letters.
            command.Parameters.AddWithValue("@SearchFilter", "%" + Request.SearchFilter + "%");
        }

        return command;
    }
}

/// <summary>
/// Counts with the same WHERE shape as PagedQuery but without ORDER BY or LIMIT, so a total matches
/// the unpaged rows. The base query must select the count as its first column.
/// </summary>
public class CountQuery : QueryBase<int>
{
    protected string _searchCol;

    public CountQuery(DeviceQueryRequest request, string baseQuery, string searchCol) : base(request, baseQuery)
    {
        QueryAllowlists.RequireSearchCol(searchCol);
        _searchCol = searchCol;
    }

    public override SqliteCommand GetCommand(SqliteConnection conn)
    {
        QueryAllowlists.RequireSearchCol(_searchCol);
        QueryAllowlists.RequireWhereClause(Request.WhereClause);

        var query = new StringBuilder(_baseQuery);

        bool hasWhereClause = !string.IsNullOrWhiteSpace(Request.WhereClause);
        bool hasSearchFilter = !string.IsNullOrWhiteSpace(Request.SearchFilter);

        // Must build the same WHERE as PagedQuery.GetCommand, or the total stops matching the
        // pages.
        query.Append("\n            WHERE 1=1");

        if (hasWhereClause)
        {
            query.Append("\n            AND ");
            query.Append(Request.WhereClause);
        }

        if (hasSearchFilter)
        {
            query.Append("\n            AND ");
            query.Append(_searchCol);
            query.Append(" LIKE @SearchFilter");
        }

        var command = new SqliteCommand(query.ToString(), conn);

        if (hasSearchFilter)
        {
            command.Parameters.AddWithValue("@SearchFilter", "%" + Request.SearchFilter + "%");
        }

        return command;
    }
}
