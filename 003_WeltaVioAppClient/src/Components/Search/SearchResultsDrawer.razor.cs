using System.Globalization;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Search;

/// <summary>
/// Rail listing search hits. A month divider is emitted whenever the
/// local year+month (synthetic <c>yyyy-MM</c> key) changes between
/// consecutive hits.
/// </summary>
public partial class SearchResultsDrawer
{
    /// <summary>
    /// The server DTO list, verbatim — never reordered or re-groomed.
    /// The list can exceed one page — the drawer does not paginate or
    /// window it, so the rail keeps its own vertical scroll.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<SearchResultDto> Results { get; set; } = Array.Empty<SearchResultDto>();

    /// <summary>Index into <see cref="Results"/> of the current hit, or <c>-1</c>.</summary>
    [Parameter]
    public int CurrentHitIndex { get; set; }

    /// <summary>Fires with the picked result when a row is clicked/activated.</summary>
    [Parameter]
    public EventCallback<SearchResultDto> OnHitSelected { get; set; }

    /// <summary>Fires when the user asks to close the drawer (the ✕ header button).</summary>
    [Parameter]
    public EventCallback OnCloseDrawer { get; set; }

    /// <summary>
    /// The index is the captured loop copy, so this looks up the row at click time; if Results is
    /// swapped for a shorter list before the click runs, the lookup can throw.
    /// </summary>
    private Task OnRowSelectedAsync(int index) => OnHitSelected.InvokeAsync(Results[index]);

    /// <summary>
    /// <c>MMM d, h:mmtt</c>, lowercased (e.g. "jan 5, 9:42am").
    /// Local timezone via <see cref="DisplayTime"/>.
    /// </summary>
    private static string FormatRowDate(DateTime messageDate)
        => DisplayTime.ToLocal(messageDate).ToString("MMM d, h:mmtt", CultureInfo.CurrentCulture).ToLowerInvariant();
}
