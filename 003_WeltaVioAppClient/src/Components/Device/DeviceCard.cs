namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Per-card state for a device card.
/// </summary>
public enum DeviceCardState
{
    /// <summary>
    /// Display states a device card can show; the order sets the underlying integer values.
    /// </summary>
    ConnectedSynced,
    Syncing,
    AwaitingPasscode,
    Error,
    DisconnectedRecent,
    DisconnectedHistorical,
    NeverSynced
}

/// <summary>
/// The action a card can offer; None means the card offers no action.
/// </summary>
internal enum DeviceCardAction
{
    None,
    BrowseMessages,
    Backup,
    Retry,
    Cancel
}

/// <summary>
/// Kind of commands rendered in the card's footer.
/// <list type="bullet">
/// <item><description><see cref="Ranked"/> — one button per ranked action. Default.</description></item>
/// <item><description><see cref="Menu"/> — actions offered through a ⋮ button + popup.</description></item>
/// </list>
/// </summary>
public enum DeviceCommandSurface
{
    /// <summary>
    /// Ranked is 0, so an unset value uses individual buttons.
    /// </summary>
    Ranked,
    Menu,
    /// <summary>A read-only status line, no command (the Wi-Fi sync control's inline form).</summary>
    Inline,
    /// <summary>The card footer's own buttons: the same as <see cref="Ranked"/>.</summary>
    Card = Ranked
}
