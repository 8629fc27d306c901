namespace WeltaVio.App.Client.Services;

/// <summary>The top-level sections the shell switches between (parsed case-insensitively from `shell.nav.section:&lt;name&gt;`).</summary>
public enum AppSection
{
    Messages,
    Devices,
    Settings,
    Support,
}
