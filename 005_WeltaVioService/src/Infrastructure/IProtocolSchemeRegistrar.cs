namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Owns the lifecycle of the per-process custom URL scheme registration.
/// </summary>
public interface IProtocolSchemeRegistrar
{
    /// <summary>
    /// Registers the per-process scheme.
    /// </summary>
    /// <param name="shellExecutablePath">Path to the shell app executable.</param>
    /// <returns>The registered scheme name.</returns>
    string Register(string shellExecutablePath);

    /// <summary>
    /// Best-effort teardown of this process's own scheme registration.
    /// </summary>
    void Unregister();

    /// <summary>
    /// Prunes scheme registrations left behind by processes that are gone.
    /// </summary>
    void PruneStale();
}
