namespace WeltaVio.App.Client.Services;

/// <summary>A pending "export this chat" request; implemented by <see cref="ExportRequestState"/>.</summary>
public interface IExportRequestState
{
    string? ChatId { get; }

    string? TemplateId { get; }

    DateTime? LastMessageDate { get; }

    event Action? Changed;

    void Request(string chatId, string templateId, DateTime? lastMessageDate = null);

    void Clear();
}
