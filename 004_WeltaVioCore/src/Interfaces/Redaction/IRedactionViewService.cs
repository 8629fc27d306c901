using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Manages the per-chat redaction-view catalogue: lifecycle (default, create, rename, archive, delete). The UI consumes; Data implements alongside <c>IRedactionRepository</c>.
/// </summary>
public interface IRedactionViewService
{
    /// <summary>Returns the Default view, creating it on first call; downstream mutations surface as "Default (unsaved)" until promoted.</summary>
    Task<RedactionView> EnsureDefaultViewAsync(string chatId, CancellationToken cancellationToken = default);

    /// <summary>Lists views for a chat, Default first, rest most-recently-used first; archived views hidden by default.</summary>
    Task<IReadOnlyList<RedactionView>> ListViewsAsync(string chatId, bool includeArchived = false, CancellationToken cancellationToken = default);

    /// <summary>Creates a new named view cloning the source's rules, manual spans, and whole-message bans.</summary>
    Task<RedactionView> CreateViewFromAsync(string chatId, string sourceViewId, string newName, CancellationToken cancellationToken = default);

    /// <summary>Creates a new empty view with no clones, rule restoration is a manual step in the view UI; used by snapshot open.</summary>
    Task<RedactionView> CreateBlankViewAsync(string chatId, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames a named view; use PromoteDefaultViewAsync to give the Default view a name.
    /// </summary>
    Task RenameViewAsync(string viewId, string newName, CancellationToken cancellationToken = default);

    /// <summary>Promotes the Default view to a named view (typing a name while on Default); requires <c>!view.IsDefault</c> and non-empty trimmed name.</summary>
    Task PromoteDefaultViewAsync(string viewId, string name, CancellationToken cancellationToken = default);

    /// <summary>Soft-archives a view, hidden from list but rows preserved for the snapshot queue.</summary>
    Task ArchiveViewAsync(string viewId, CancellationToken cancellationToken = default);

    /// <summary>Hard-deletes an archived view and every dependent row for its <c>view_id</c>.</summary>
    Task DeleteArchivedViewAsync(string viewId, CancellationToken cancellationToken = default);

    /// <summary>Bumps the view's most-recent-use timestamp; called when the view combo lands on this view via any path (initial load, dropdown, clear / remove / newly-detected changes), not only dropdown selection.</summary>
    Task MarkViewAsActiveAsync(string viewId, CancellationToken cancellationToken = default);

    /// <summary>Returns the chat's most-recently-used (non-archived) view, or null; the chat-open parallel to EnsureDefaultViewAsync's first-open path.</summary>
    Task<RedactionView?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken cancellationToken = default);
}
