using System.Threading.Tasks;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Errors.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Compact index of the user's redaction views for one chat.
/// </summary>
public partial class ViewPicker : ComponentBase
{
    private IReadOnlyList<RedactionViewDto> _views = Array.Empty<RedactionViewDto>();

    /// <summary>
    /// Gets the chat scope.
    /// </summary>
    [Parameter, EditorRequired]
    public string ChatId { get; set; } = string.Empty;

    /// <summary>
    /// Gets the redaction client.
    /// </summary>
    [Parameter, EditorRequired]
    public IRedactionClient Client { get; set; } = null!;

    /// <summary>
    /// Gets or sets the active view id.
    /// </summary>
    [Parameter]
    public string? ActiveViewId { get; set; }

    /// <summary>
    /// Gets the active-view callback.
    /// </summary>
    [Parameter]
    public EventCallback<RedactionViewDto> ActiveViewChanged { get; set; }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Every parameter set reloads the list from the client, not only a ChatId change.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _views = await Client.ListViewsAsync(ChatId);
        // Restores a view only when the parent supplied none, and then reports it through
        // ActiveViewChanged.
        if (ActiveViewId is null)
        {
            var restore = await Client.GetMostRecentlyUsedViewAsync(ChatId)
                ?? await Client.EnsureDefaultViewAsync(ChatId);
            if (restore is not null)
            {
                // If the restored view is missing from the listed views, still list it.
                if (!_views.Any(v => v.ViewId == restore.ViewId))
                {
                    _views = _views.Append(restore).ToList();
                }

                ActiveViewId = restore.ViewId;
                await ActiveViewChanged.InvokeAsync(restore);
            }
        }
    }

    private async Task SelectAsync(RedactionViewDto view)
    {
        // Clicking the view that is already active makes no server call and raises no event.
        if (view.ViewId == ActiveViewId)
        {
            return;
        }

        // Set locally before the server call so the highlight moves immediately; it is not rolled
        // back if SetActiveViewAsync throws.
        ActiveViewId = view.ViewId;
        await Client.SetActiveViewAsync(view.ViewId);
        await ActiveViewChanged.InvokeAsync(view);
    }

    /// <summary>
    /// A view with a null or empty name is shown as "Default".
    /// </summary>
    private static string DisplayName(RedactionViewDto view) =>
        string.IsNullOrEmpty(view.Name) ? "Default" : view.Name!;
}
