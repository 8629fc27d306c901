using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Sections;

public partial class PrintShopSection : IDisposable
{
    [Parameter]
    public string ChatId { get; set; } = string.Empty;

    // Optional chat display name, shown in the agent prompt's context summary.
    // Empty when the caller only has the id.
    [Parameter]
    public string? ChatName { get; set; }

    // Effective chat display name: the caller's explicit ChatName when a
    // chat context was supplied, otherwise none.
    private string? EffectiveChatName => string.IsNullOrEmpty(ChatId)
        ? null
        : ChatName;

    // Optional last-message date for the current chat. Plumbed into the agent compose context; null when unknown.
    [Parameter]
    public DateTime? LastMessageDate { get; set; }

    // Last-message date: a cold request fills in when no explicit chat
    // context was supplied.
    private DateTime? EffectiveLastMessageDate => string.IsNullOrEmpty(ChatId)
        ? _exportRequest?.LastMessageDate
        : LastMessageDate;

    // Chat id the dialog runs against: the caller's explicit chat context
    // when supplied, otherwise the pending export request's so a cold
    // navigation through the nav/URL seam (which has no chat context) still
    // renders the dialog rather than bailing out.
    private string EffectiveChatId => string.IsNullOrEmpty(ChatId)
        ? _exportRequest?.ChatId ?? string.Empty
        : ChatId;

    [Parameter]
    public string? ViewId { get; set; }

    [Parameter]
    public EventCallback OnCloseRequested { get; set; }

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IActiveDeviceProvider ActiveDevice { get; set; } = default!;

    // Pending export request: supplies the chat context and initial template
    // to PrintShop when no explicit chat context was supplied.
    private IExportRequestState? _exportRequest;

    protected override void OnInitialized()
    {
        // Optional service: GetService rather than injection, so the section still renders with no
        // export request state registered.
        _exportRequest = ServiceProvider.GetService<IExportRequestState>();
        if (_exportRequest is not null)
        {
            // Only subscribed when the service resolved; Dispose mirrors the same null check.
            _exportRequest.Changed += OnExportRequestChanged;
        }
    }

    public void Dispose()
    {
        if (_exportRequest is not null)
        {
            _exportRequest.Changed -= OnExportRequestChanged;
        }
    }

    /// <summary>
    /// Changed may be raised off the render context; this re-renders so the Effective values pick
    /// up a new request.
    /// </summary>
    private void OnExportRequestChanged() => InvokeAsync(StateHasChanged);
}
