namespace WeltaVio.App.Client.Services;

/// <summary>
/// Pages → <c>ExportRequestShell</c> one-way channel for an export handoff:
/// <c>Request</c> names the conversation whose export view the shell should
/// present, <c>Clear</c> withdraws the handoff once the shell has consumed it.
/// Registered scoped, so every injector holds the same instance; the shell
/// subscribes and reacts via <see cref="Changed"/>.
/// </summary>
public sealed class ExportRequestState : IExportRequestState
{
    /// <inheritdoc />
    public string? ChatId { get; private set; }

    /// <inheritdoc />
    public string? TemplateId { get; private set; }

    /// <inheritdoc />
    public DateTime? LastMessageDate { get; private set; }

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public void Request(string chatId, string templateId, DateTime? lastMessageDate = null)
    {
        // The date is stored before the duplicate check, so a repeat request with the same ids
        // updates it silently without raising Changed.
        LastMessageDate = lastMessageDate;

        // Ordinal comparison: ids differing only in case count as a new request.
        if (string.Equals(chatId, ChatId, StringComparison.Ordinal)
            && string.Equals(templateId, TemplateId, StringComparison.Ordinal))
        {
            return;
        }

        ChatId = chatId;
        TemplateId = templateId;
        // Handlers run synchronously on the caller; an exception from a subscriber reaches the
        // caller of Request after the state has already changed.
        Changed?.Invoke();
    }

    /// <inheritdoc />
    public void Clear()
    {
        // Id-less empty handoff: nothing to withdraw, so no false changed events.
        if (ChatId is null && TemplateId is null)
        {
            return;
        }

        // All three fields are reset together so a later request cannot inherit a stale date.
        ChatId = null;
        TemplateId = null;
        LastMessageDate = null;
        Changed?.Invoke();
    }
}
