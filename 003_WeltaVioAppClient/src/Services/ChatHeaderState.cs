/*
 * Holds per-scope header state: timestamp visibility, which starts on, and the selected template
 * id. Changed is raised only when a setter actually alters a value. The registration extension
 * adds the class as a scoped IChatHeaderState service.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The per-session state the header's Timestamps toggle and template picker drive.
/// </summary>
public sealed class ChatHeaderState : IChatHeaderState
{
    public bool TimestampsVisible { get; private set; } = true;
    public string? SelectedTemplateId { get; private set; }
    public event Action? Changed;

    public void SetTimestampsVisible(bool visible)
    {
        if (visible == TimestampsVisible) return;
        TimestampsVisible = visible;
        Changed?.Invoke();
    }

    public void SelectTemplate(string? templateId)
    {
        // The ordinal comparison treats null as equal only to null, so selecting null twice raises
        // Changed once.
        if (string.Equals(templateId, SelectedTemplateId, StringComparison.Ordinal)) return;
        SelectedTemplateId = templateId;
        Changed?.Invoke();
    }
}

public static class ChatHeaderStateRegistration
{
    public static IServiceCollection AddChatHeaderState(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddScoped<IChatHeaderState, ChatHeaderState>();
    }
}
