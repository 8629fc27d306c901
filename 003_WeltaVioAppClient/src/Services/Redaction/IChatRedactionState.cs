using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// The open chat's redaction mask shared by the header cluster, the panel host and the thread:
/// whether redacted content is hidden, whether the workspace is open, and how many items are hidden.
/// </summary>
public interface IChatRedactionState
{
    event Action? Changed;

    bool IsRedacted { get; }

    bool IsWorkspaceOpen { get; }

    int TotalHiddenCount { get; }

    void SetRedacted(bool redacted);

    void SetWorkspaceOpen(bool open);

    bool ShouldShowRedactionCluster(bool featureEnabled);

    void ApplyCounts(string chatId, int count);

    void ResetCounts();

    void Reset(string chatId);
}
