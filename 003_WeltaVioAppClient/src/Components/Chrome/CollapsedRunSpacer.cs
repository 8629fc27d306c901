using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Chrome;

/// <summary>
/// Themed spacer that substitutes for a fully-hidden auto-redacted run inside
/// the chat thread. Renders a muted "… N redacted …" placeholder so the user
/// knows content was elided rather than the chat being padded with blank
/// vertical space.
///
/// <para>
/// The caller decides WHERE the spacer slots in; this component is purely the
/// visual chip.
/// </para>
///
/// <para>
/// <b>Test surface.</b> The wrapper carries
/// <c>data-testid="collapsed-run-spacer"</c>, matching
/// <see cref="WeltaVio.App.Client.Components.Chrome.ChromeCaptureSurface.CollapsedRunSpacerTestId"/>.
/// </para>
/// </summary>
public partial class CollapsedRunSpacer : ComponentBase
{
    /// <summary>
    /// Number of hidden runs this spacer stands in for. Negative values are
    /// displayed as zero.
    /// </summary>
    [Parameter] public int HiddenRunCount { get; set; }

    /// <summary>
    /// A negative count is clamped, so -3 shows "… 0 redacted …"; the number is shown without
    /// singular or plural wording.
    /// </summary>
    private string Label => $"… {Math.Max(0, HiddenRunCount)} redacted …";
}
