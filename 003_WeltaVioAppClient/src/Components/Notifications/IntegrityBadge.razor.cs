using Microsoft.AspNetCore.Components;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// Persistent badge linking to the Integrity Report.
/// Click-to-open surface for flagged integrity issues —
/// distinct from the sticky <see cref="ConnectionStatusBanner"/>.
///
/// Display-only: the caller computes the aggregate
/// <see cref="IntegrityStatus"/> and wires <see cref="OnOpen"/> to the
/// Integrity Report.
/// </summary>
public partial class IntegrityBadge
{
    /// <summary>Current badge status (aggregate over all unread Integrity Notices).</summary>
    [Parameter, EditorRequired]
    public IntegrityStatus Status { get; set; }

    /// <summary>Fires when the user clicks the badge (opens the Integrity Report).</summary>
    [Parameter]
    public EventCallback OnOpen { get; set; }

    /// <summary>
    /// Unknown statuses map to the info style, so the badge always carries a status class.
    /// </summary>
    private static string StatusClass(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => "integrity-badge-pass",
        IntegrityStatus.Info => "integrity-badge-info",
        IntegrityStatus.Warning => "integrity-badge-warn",
        IntegrityStatus.Fail => "integrity-badge-fail",
        _ => "integrity-badge-info",
    };

    /// <summary>
    /// The fallback label matches StatusClass's fallback, keeping text, tooltip and colour
    /// consistent for an unlisted status.
    /// </summary>
    private static string StatusLabel(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => "Pass",
        IntegrityStatus.Info => "Info",
        IntegrityStatus.Warning => "Warning",
        IntegrityStatus.Fail => "Fail",
        _ => "Info",
    };

    /// <summary>
    /// The badge is always clickable. With no OnOpen bound, a click does nothing rather than
    /// throwing.
    /// </summary>
    private async Task OpenAsync()
    {
        if (OnOpen.HasDelegate)
        {
            await OnOpen.InvokeAsync();
        }
    }
}
