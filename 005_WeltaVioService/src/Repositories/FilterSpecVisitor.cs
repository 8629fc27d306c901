using Microsoft.Data.Sqlite;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Compatibility adapter that translates legacy <see cref="MessageFilter" />
/// instances into the existing <c>GetMessagesQuery</c> WHERE-clause and
/// parameter contracts.
/// </summary>
/// <remarks>
/// The WHERE clause uses <c>m.</c> column aliases (consistent with
/// <c>GetMessagesQuery</c>'s table alias). The <c>BindParameters</c> method
/// is the single source of truth for parameter binding for filter predicates.
///
/// Parameter names use <c>@Filter</c> prefix for scalar filter params and
/// <c>@IncludeMT</c>/<c>@ExcludeMT</c>/<c>@IncludeST</c> for dynamic list
/// params to avoid collision with other query parameters.
/// </remarks>
internal sealed class FilterSpecVisitor {
    #region BuildWhereClause

    /// <summary>
    /// Builds the filter-chip portion of a SQL WHERE clause from a
    /// <see cref="MessageFilter" />.
    /// </summary>
    /// <param name="filter">The filter to translate.</param>
    /// <returns>
    /// A string fragment beginning with <c>" AND "</c> that can be appended to
    /// an existing WHERE clause. Returns an empty string when the filter is
    /// <c>null</c>, empty, or when all individual filter flags are inactive.
    /// </returns>
    public static string BuildWhereClause(MessageFilter? filter) {
        // A null filter adds no conditions, matching BindParameters, which also binds nothing for
        // null.
        if (filter is null) {
            return string.Empty;
        }

        var conditions = new List<string>();

        // MessageType include
        if (filter.IncludeMessageTypes is { Count: > 0 }) {
            // One numbered placeholder per list item, e.g. three types give "@IncludeMT0,
            // @IncludeMT1, @IncludeMT2"; BindParameters must bind the same indices.
            var paramList = string.Join(", ", Enumerable.Range(0, filter.IncludeMessageTypes.Count)
                .Select(i => $"@IncludeMT{i}"));
            conditions.Add($"m.MessageType IN ({paramList})");
        }

        // MessageType exclude
        if (filter.ExcludeMessageTypes is { Count: > 0 }) {
            var paramList = string.Join(", ", Enumerable.Range(0, filter.ExcludeMessageTypes.Count)
                .Select(i => $"@ExcludeMT{i}"));
            conditions.Add($"m.MessageType NOT IN ({paramList})");
        }

        // ServiceType include
        if (filter.IncludeServiceTypes is { Count: > 0 }) {
            var paramList = string.Join(", ", Enumerable.Range(0, filter.IncludeServiceTypes.Count)
                .Select(i => $"@IncludeST{i}"));
            conditions.Add($"m.ServiceType IN ({paramList})");
        }

        // SearchText
        if (!string.IsNullOrWhiteSpace(filter.SearchText)) {
            conditions.Add("m.Content LIKE @FilterSearchText");
        }

        // SenderName
        if (!string.IsNullOrWhiteSpace(filter.SenderName)) {
            // Uses the ct alias, so the surrounding query must join chats as ct or this fragment
            // fails.
            conditions.Add("ct.DisplayName LIKE @FilterSenderName");
        }

        // HasAttachments
        if (filter.HasAttachments.HasValue) {
            // A tri-state flag: null adds no condition, true and false pick opposite tests.
            conditions.Add(filter.HasAttachments.Value
                ? "m.AttachmentCount > 0"
                : "m.AttachmentCount = 0");
        }

        // StartDate
        if (filter.StartDate.HasValue) {
            // Both date bounds are inclusive.
            conditions.Add("m.MessageDate >= @FilterStartDate");
        }

        // EndDate
        if (filter.EndDate.HasValue) {
            conditions.Add("m.MessageDate <= @FilterEndDate");
        }

        if (conditions.Count <= 0) {
            return string.Empty;
        }

        // The leading " AND " means the caller's clause must already have a WHERE with at least
        // one condition.
        return " AND " + string.Join(" AND ", conditions);
    }
    /// <summary>
    /// WHERE-clause predicates targeted at the <c>vw_MessageDisplay</c> view
    /// (MessageId-scoped path) rather than the <c>Messages m JOIN Chats ct</c>
    /// subquery path emitted by <see cref="BuildWhereClause" />. Mirrors the
    /// SQL fragment structure one-for-one so the two paths return identical
    /// filtered results.
    /// </summary>
    public static string BuildWhereClauseForView(MessageFilter? filter) {
        if (filter is null) return string.Empty;

        var conditions = new List<string>();

        if (filter.IncludeMessageTypes is { Count: > 0 }) {
            var paramList = string.Join(", ", Enumerable.Range(0, filter.IncludeMessageTypes.Count)
                .Select(i => $"@IncludeMT{i}"));
            conditions.Add($"MessageType IN ({paramList})");
        }

        if (filter.ExcludeMessageTypes is { Count: > 0 }) {
            var paramList = string.Join(", ", Enumerable.Range(0, filter.ExcludeMessageTypes.Count)
                .Select(i => $"@ExcludeMT{i}"));
            conditions.Add($"MessageType NOT IN ({paramList})");
        }

        if (filter.IncludeServiceTypes is { Count: > 0 }) {
            var paramList = string.Join(", ", Enumerable.Range(0, filter.IncludeServiceTypes.Count)
                .Select(i => $"@IncludeST{i}"));
            conditions.Add($"ServiceType IN ({paramList})");
        }

        if (!string.IsNullOrWhiteSpace(filter.SearchText)) {
            conditions.Add("Content LIKE @FilterSearchText");
        }

        if (!string.IsNullOrWhiteSpace(filter.SenderName)) {
            // The view exposes SenderName where the join path uses ct.DisplayName; both bind to
            // the same @FilterSenderName.
            conditions.Add("SenderName LIKE @FilterSenderName");
        }

        if (filter.HasAttachments.HasValue) {
            conditions.Add(filter.HasAttachments.Value
                ? "AttachmentCount > 0"
                : "AttachmentCount = 0");
        }

        if (filter.StartDate.HasValue) {
            conditions.Add("MessageDate >= @FilterStartDate");
        }

        if (filter.EndDate.HasValue) {
            conditions.Add("MessageDate <= @FilterEndDate");
        }

        // The placeholder names match BuildWhereClause, so one BindParameters call serves either
        // path.
        if (conditions.Count <= 0) {
            return string.Empty;
        }

        return " AND " + string.Join(" AND ", conditions);
    }
    #endregion

    #region BindParameters

    /// <summary>
    /// Binds all filter parameters to an existing <see cref="SqliteCommand" />.
    /// </summary>
    /// <param name="command">The command to bind parameters to.</param>
    /// <param name="filter">The filter to bind. No-op when <c>null</c>.</param>
    /// <remarks>
    /// Must be called after <see cref="BuildWhereClause" /> with the same
    /// filter instance. Parameter names match the placeholders emitted by
    /// <see cref="BuildWhereClause" />. Scalar filter parameters use a <c>@Filter</c>
    /// prefix to avoid name collisions with other query parameters bound on
    /// the same <see cref="SqliteCommand" />. This method is safe to call when
    /// no filter is active — it returns immediately.
    /// </remarks>
    public static void BindParameters(SqliteCommand command, MessageFilter? filter) {
        if (filter is null) {
            return;
        }

        // IncludeMessageTypes list params
        if (filter.IncludeMessageTypes is { Count: > 0 }) {
            // Indices must match the placeholders built from the same list; a list changed between
            // the two calls would leave placeholders unbound or extra parameters.
            for (var i = 0; i < filter.IncludeMessageTypes.Count; i++) {
                command.Parameters.AddWithValue($"@IncludeMT{i}", filter.IncludeMessageTypes[i]);
            }
        }

        // ExcludeMessageTypes list params
        if (filter.ExcludeMessageTypes is { Count: > 0 }) {
            for (var i = 0; i < filter.ExcludeMessageTypes.Count; i++) {
                command.Parameters.AddWithValue($"@ExcludeMT{i}", filter.ExcludeMessageTypes[i]);
            }
        }

        // IncludeServiceTypes list params
        if (filter.IncludeServiceTypes is { Count: > 0 }) {
            for (var i = 0; i < filter.IncludeServiceTypes.Count; i++) {
                command.Parameters.AddWithValue($"@IncludeST{i}", filter.IncludeServiceTypes[i]);
            }
        }

        // SearchText — wrapped with LIKE wildcards
        if (!string.IsNullOrWhiteSpace(filter.SearchText)) {
            // The text is wrapped in % on both sides, giving a contains match; % or _ typed by the
            // user still act as LIKE wildcards.
            command.Parameters.AddWithValue("@FilterSearchText", $"%{filter.SearchText}%");
        }

        // SenderName — wrapped with LIKE wildcards
        if (!string.IsNullOrWhiteSpace(filter.SenderName)) {
            command.Parameters.AddWithValue("@FilterSenderName", $"%{filter.SenderName}%");
        }

        // StartDate
        if (filter.StartDate.HasValue) {
            // Dates are bound as "O" text so the comparison is a string comparison against the
            // stored date text.
            command.Parameters.AddWithValue("@FilterStartDate", filter.StartDate.Value.ToString("O"));
        }

        // EndDate
        if (filter.EndDate.HasValue) {
            command.Parameters.AddWithValue("@FilterEndDate", filter.EndDate.Value.ToString("O"));
        }
    }
    #endregion
}
