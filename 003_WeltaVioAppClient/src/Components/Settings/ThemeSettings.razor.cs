/*
 * Lets the user choose one of three theme preferences. Picking the current one does nothing;
 * otherwise the new value is stored in Selected and passed to the parent when one is listening.
 */
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>Theme preference selector.</summary>
public partial class ThemeSettings
{
    private static readonly ThemePreference[] AllThemes = {
        ThemePreference.System,
        ThemePreference.Light,
        ThemePreference.Dark
    };

    [Parameter] public ThemePreference Selected { get; set; } = ThemePreference.System;
    [Parameter] public EventCallback<ThemePreference> OnThemeChanged { get; set; }

    private async Task SelectAsync(ThemePreference theme)
    {
        // Re-selecting the active theme raises no change event.
        if (Selected == theme)
        {
            return;
        }

        Selected = theme;
        if (OnThemeChanged.HasDelegate)
        {
            await OnThemeChanged.InvokeAsync(theme);
        }
    }

    public enum ThemePreference
    {
        System,
        Light,
        Dark
    }
}
