using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Entitlement;

/// <summary>
/// Local "x days left" trial countdown; renders nothing when no positive day
/// count is known.
/// </summary>
public partial class TrialCountdown : ComponentBase
{
    [Inject] private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// An explicit day count. When omitted the countdown renders the
    /// service-reported trial days remaining.
    /// </summary>
    [Parameter]
    public int? DaysRemaining { get; set; }

    /// <summary>
    /// An explicit parameter, even zero, wins over the service value; zero, negative or null days
    /// render nothing.
    /// </summary>
    private int? Days => DaysRemaining ?? Entitlement.TrialDaysRemaining;
}
