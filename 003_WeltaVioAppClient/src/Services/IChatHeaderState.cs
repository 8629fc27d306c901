namespace WeltaVio.App.Client.Services;

/// <summary>Header toggles shared between the chat header and the thread; implemented by <see cref="ChatHeaderState"/>.</summary>
public interface IChatHeaderState
{
    bool TimestampsVisible { get; }

    string? SelectedTemplateId { get; }

    event Action? Changed;

    void SetTimestampsVisible(bool visible);

    void SelectTemplate(string? templateId);
}
