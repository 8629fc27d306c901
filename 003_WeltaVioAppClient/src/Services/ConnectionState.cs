namespace WeltaVio.App.Client.Services;

/// <summary>The page's connection to the service, as <see cref="ServiceAvailability"/> reports it.</summary>
public enum ConnectionState
{
    Checking,
    Connecting,
    Reconnecting,
    Connected,
    Disconnected,
}
