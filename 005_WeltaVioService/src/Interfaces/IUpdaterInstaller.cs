namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Ensures a compatible WeltaVio.Updater is installed and returns its executable path.
/// </summary>
public interface IUpdaterInstaller
{
    /// <summary>
    /// Installs or reuses a compatible updater; returns its executable path.
    /// </summary>
    Task<string> EnsureInstalledAsync(CancellationToken cancellationToken = default);
}
