using WeltaVio.App.Client.Components.Settings;

namespace WeltaVio.App.Client.Services;

/// <summary>Parses the session preferences the page keeps in browser storage.</summary>
internal static class WebSessionPreferences
{
    /// <summary>A stored "Light", "Dark" or "System" (any case); anything else is null.</summary>
    internal static ThemeSettings.ThemePreference? ParseThemePreference(string? stored) =>
        Enum.TryParse<ThemeSettings.ThemePreference>(stored?.Trim(), ignoreCase: true, out var preference)
            && Enum.IsDefined(preference)
            ? preference
            : null;
}
