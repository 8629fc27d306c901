/*
 * Gives the settings section one event callback that its parent component supplies.
 */
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Sections;

public partial class SettingsSection
{
    [Parameter]
    public EventCallback OnManageAutoRedact { get; set; }
}
