using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>Scoped <see cref="IChatRedactionState"/>: redacted content starts hidden.</summary>
public sealed class ChatRedactionState : IChatRedactionState
{
    private string? _chatId;

    public event Action? Changed;

    public bool IsRedacted { get; private set; } = true;

    public bool IsWorkspaceOpen { get; private set; }

    public int TotalHiddenCount { get; private set; }

    /// <summary>Items a resolved set hides: a whole message counts once, otherwise each span.</summary>
    public static int CountRedactedItems(IReadOnlyDictionary<string, EffectiveRedactionSetDto> resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        return resolved.Values.Sum(set => set.WholeMessageRedacted ? 1 : set.Spans?.Count ?? 0);
    }

    public void SetRedacted(bool redacted) => Update(() => IsRedacted = redacted, IsRedacted != redacted);

    public void SetWorkspaceOpen(bool open) => Update(() => IsWorkspaceOpen = open, IsWorkspaceOpen != open);

    /// <summary>The cluster shows with the feature, once a chat's counts are known.</summary>
    public bool ShouldShowRedactionCluster(bool featureEnabled) => featureEnabled && _chatId is not null;

    public void ApplyCounts(string chatId, int count) => Update(() =>
    {
        _chatId = chatId;
        TotalHiddenCount = Math.Max(0, count);
    }, true);

    public void ResetCounts() => Update(() =>
    {
        _chatId = null;
        TotalHiddenCount = 0;
    }, _chatId is not null || TotalHiddenCount != 0);

    /// <summary>A failed count for <paramref name="chatId"/>: the chat stays, nothing is counted as hidden.</summary>
    public void Reset(string chatId) => ApplyCounts(chatId, 0);

    private void Update(Action apply, bool changed)
    {
        if (!changed)
        {
            return;
        }

        apply();
        Changed?.Invoke();
    }
}
