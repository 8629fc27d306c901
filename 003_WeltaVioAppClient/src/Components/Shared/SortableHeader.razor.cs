using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Shared;

// Sortable table header. Keyboard-accessible (role="columnheader", tabindex="0",
// Enter/Space) and conveys the active sort direction to assistive tech via
// aria-sort. The indicator span is aria-hidden and visually decorative only.
public partial class SortableHeader<TColumn> where TColumn : struct, Enum
{
    /// <summary>Visible header text.</summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    /// <summary>Bound sort column identifier emitted via <see cref="OnSort"/>.</summary>
    [Parameter, EditorRequired]
    public TColumn Column { get; set; }

    /// <summary>Currently-active sort column, or <c>null</c> when no sort is applied.</summary>
    [Parameter]
    public TColumn? ActiveColumn { get; set; }

    /// <summary>True when the active sort is descending; ignored when this column isn't active.</summary>
    [Parameter]
    public bool Descending { get; set; }

    /// <summary>Emits the requested column when the header is activated.</summary>
    [Parameter]
    public EventCallback<TColumn> OnSort { get; set; }

    /// <summary>
    /// A null ActiveColumn never matches, so every header reads as inactive when no sort is
    /// applied.
    /// </summary>
    private bool IsActive => ActiveColumn is { } active && EqualityComparer<TColumn>.Default.Equals(Column, active);

    // ARIA string payload written into the aria-sort attribute. The string token is mapped from the bool descending
    // parameter and the bool IsActive. "none" is the canonical state for a sortable column with no current
    // sort (visible to AT as "not sorted").
    private string AriaSort =>
        !IsActive ? "none"
        : Descending ? "descending"
        : "ascending";

    // Arrow indicator string emitted into the aria-hidden indicator span markup. Reserve width with a non-breaking
    // space when inactive so toggling active
    // states does not shift the header label.
    private string Indicator =>
        !IsActive ? "\u00A0"
        : Descending ? "▼"
        : "▲";

    /// <summary>
    /// Always emits this header's own column; toggling direction on a repeat click is left to the
    /// OnSort handler.
    /// </summary>
    private Task OnActivate() => OnSort.InvokeAsync(Column);

    // Enter / Space activates the header for keyboard-only users.
    private Task OnKeyDown(KeyboardEventArgs e) => e.Key is "Enter" or " "
        ? OnSort.InvokeAsync(Column)
        : Task.CompletedTask;
}
