namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Yields the identifier of this installation.
/// </summary>
public interface IInstallIdProvider
{
    /// <summary>
    /// Called for the identifier of this installation; it says nothing of a device or user.
    /// </summary>
    string GetInstallId();
}
