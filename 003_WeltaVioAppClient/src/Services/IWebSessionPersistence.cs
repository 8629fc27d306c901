namespace WeltaVio.App.Client.Services;

/// <summary>Restores the page session (theme, active device) at start; implemented by <see cref="WebSessionPersistence"/>.</summary>
public interface IWebSessionPersistence
{
    Task RestoreAsync();
}
