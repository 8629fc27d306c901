using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Chrome;

/// <summary>
/// Find-nav strip under the chat toolbar — exposes Prev / Next / Done controls
/// plus a "Rule … · Match N of M" counter.
///
/// <para>
/// <b>Accessibility.</b> Rendered with the <c>toolbar</c> ARIA role + an
/// explicit <c>aria-label</c> ("Find matches") so screen-reader users land
/// on a named control surface. The wrapper carries
/// <c>data-testid="find-nav-strip"</c>; every child button carries its own
/// matching testid for direct lookup.
/// </para>
/// </summary>
public partial class FindNavStrip : ComponentBase
{
    /// <summary>
    /// Rule name shown in the "Match N of M" scope row. Defaults to empty.
    /// </summary>
    [Parameter] public string RuleName { get; set; } = string.Empty;

    /// <summary>1-based current match position; 0 when the query is empty.</summary>
    [Parameter] public int CurrentMatch { get; set; }

    /// <summary>Total matches across every visible message; 0 when the query is empty.</summary>
    [Parameter] public int TotalMatches { get; set; }

    /// <summary>Fires when the user clicks the Prev button.</summary>
    [Parameter] public EventCallback OnPrevious { get; set; }

    /// <summary>Fires when the user clicks the Next button.</summary>
    [Parameter] public EventCallback OnNext { get; set; }

    /// <summary>Fires when the user clicks the Done button.</summary>
    [Parameter] public EventCallback OnDone { get; set; }

    /// <summary>
    /// Negative inputs are clamped to 0 for display only; CurrentMatch is not capped at
    /// TotalMatches, so 5 and 3 render "Match 5 of 3".
    /// </summary>
    private int DisplayCurrent => Math.Max(0, CurrentMatch);
    private int DisplayTotal   => Math.Max(0, TotalMatches);

    /// <summary>
    /// The buttons carry no logic of their own; the parent moves the match and supplies the new
    /// counters.
    /// </summary>
    private Task OnPrevClicked() => OnPrevious.InvokeAsync();
    private Task OnNextClicked() => OnNext.InvokeAsync();
    private Task OnDoneClicked() => OnDone.InvokeAsync();
}
