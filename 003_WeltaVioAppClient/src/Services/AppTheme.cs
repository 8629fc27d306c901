namespace WeltaVio.App.Client.Services;

/// <summary>The page theme.</summary>
public enum AppTheme
{
    Light,
    Dark,
}
