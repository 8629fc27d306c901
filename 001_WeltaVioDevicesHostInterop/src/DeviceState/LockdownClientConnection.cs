namespace WeltaVio.Devices.HostInterop.DeviceState;

using global::Netimobiledevice.Lockdown;

/// <summary>
/// The live <see cref="IBackupProbeConnection"/>: a lockdown connection owned for one probe round,
/// disposed by the prober at round end.
/// </summary>
internal sealed class LockdownClientConnection : IBackupProbeConnection
{
  /// <summary>
  /// The prober disposes this connection at the end of the round, and that disposes the client, so
  /// the client must not be shared beyond one round.
  /// </summary>
  private readonly LockdownClient _client;

  public LockdownClientConnection(LockdownClient client)
  {
    _client = client ?? throw new ArgumentNullException(nameof(client));
  }

  /// <summary>
  /// Exposes the client as the provider that service constructors take; callers must not dispose it
  /// themselves.
  /// </summary>
  public LockdownServiceProvider Lockdown => _client;

  public void Dispose() => _client.Dispose();
}
