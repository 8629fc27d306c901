namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Date range choices offered when exporting messages.
/// </summary>
public enum DateRangePreset
{
    /// <summary>
    /// Custom is the only choice without a fixed span.
    /// </summary>
    AllMessages,
    Last7Days,
    Last30Days,
    Last90Days,
    LastYear,
    Custom
}
