namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Process-framework seam for single-instance activation.
/// <see cref="TryForwardAsync"/> hands a URI to the owner if one is
/// reachable; <see cref="Listen"/> subscribes the owner to URIs forwarded by
/// later instances.
/// </summary>
internal interface IActivationForwarder
{
    /// <summary>
    /// True means another instance received the URI, so this process should stop as a forwarder.
    /// </summary>
    Task<bool> TryForwardAsync(string uri, CancellationToken cancellationToken = default);

    void Listen(Action<string> onActivation);
}
