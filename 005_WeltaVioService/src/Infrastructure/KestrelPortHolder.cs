namespace WeltaVio.Service.Infrastructure;

/// <summary>The loopback port Kestrel was told to bind.</summary>
public sealed class KestrelPortHolder(int port)
{
    public int Port { get; } = port;
}
