using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Settings;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Keeps the page session in browser storage: the theme preference (this tab's
/// <c>sh.session.themePreference</c> copy, and the browser-wide <c>weltavio.theme</c>) and the active
/// device (<c>sh.session.activeDevice</c>), so a reload comes back as it was.
/// </summary>
internal sealed class WebSessionPersistence : IWebSessionPersistence, IDisposable
{
    internal const string SessionThemeKey = "sh.session.themePreference";
    internal const string BrowserThemeKey = "weltavio.theme";
    internal const string SessionDeviceKey = "sh.session.activeDevice";

    private readonly IJSRuntime _js;
    private readonly IThemeToggleService _theme;
    private readonly IActiveDeviceProvider _activeDevice;

    internal WebSessionPersistence(IJSRuntime js, IThemeToggleService theme, IActiveDeviceProvider activeDevice)
    {
        _js = js ?? throw new ArgumentNullException(nameof(js));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
        _activeDevice.ActiveDeviceChanged += OnActiveDeviceChanged;
    }

    /// <summary>The restored or last recorded preference; null when nothing usable was saved.</summary>
    public ThemeSettings.ThemePreference? ThemePreference { get; private set; }

    public async Task RestoreAsync()
    {
        var stored = await ReadAsync("sessionStorage", SessionThemeKey) ?? await ReadAsync("localStorage", BrowserThemeKey);
        var applier = new RestoredThemeApplier(_theme)
        {
            OsPrefersDark = async ct => await _js.InvokeAsync<bool>("weltavioPrefersDarkScheme", ct),
        };
        ThemePreference = await applier.ApplyAsync(stored, CancellationToken.None);

        if (_activeDevice is ActiveDeviceProvider provider && await ReadAsync("sessionStorage", SessionDeviceKey) is { } udid)
        {
            provider.Restore(udid);
        }
    }

    public void RecordThemePreference(ThemeSettings.ThemePreference preference)
    {
        ThemePreference = preference;
        _ = WriteAsync("sessionStorage", SessionThemeKey, preference.ToString());
        _ = WriteAsync("localStorage", BrowserThemeKey, preference.ToString());
    }

    public void Dispose() => _activeDevice.ActiveDeviceChanged -= OnActiveDeviceChanged;

    private void OnActiveDeviceChanged(object? sender, EventArgs e)
    {
        if (_activeDevice.CurrentUdid is { } udid)
        {
            _ = WriteAsync("sessionStorage", SessionDeviceKey, udid);
        }
    }

    private async Task<string?> ReadAsync(string storage, string key)
    {
        try
        {
            return await _js.InvokeAsync<string?>(storage + ".getItem", key);
        }
        catch (JSException)
        {
            // Storage is unavailable (for example disabled by policy): nothing to restore.
            return null;
        }
    }

    private async Task WriteAsync(string storage, string key, string value)
    {
        try
        {
            await _js.InvokeVoidAsync(storage + ".setItem", key, value);
        }
        catch (JSException)
        {
            // Best effort: the session simply won't be restored.
        }
    }
}
