using WeltaVio.App.Client.Components.Settings;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Resolves a raw persisted theme preference (the orientation-local
/// <c>sh.session.themePreference</c> copy or the browser-wide <c>weltavio.theme</c>
/// preference — see <see cref="WebSessionPreferences.ParseThemePreference"/>) into a concrete
/// <see cref="AppTheme"/> and forces that onto the page, pinch-zooming is deliberately a
/// separate concern (<see cref="WeltaVio.App.Client.Components.Media.ImageViewerModal"/>
/// owns its own per-open reset). Both host roots' "restore on load" step call this instead of
/// duplicating the parse-and-resolve branching inline, so a third host never silently lacks
/// parity with the two that already exist.
/// </summary>
internal sealed class RestoredThemeApplier
{
    private readonly IThemeToggleService _theme;

    internal RestoredThemeApplier(IThemeToggleService theme)
    {
        // The theme service is required. Its absence fails at construction rather than during
        // restore.
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
    }

    /// <summary>
    /// Consulted only when the restored preference is neither light nor dark (or absent) —
    /// the caller supplies whatever OS-dark-mode probe its own host reliably
    /// exposes (the CSS <c>prefers-color-scheme: dark</c> media query for both today's roots),
    /// isolating this helper from any particular browser API so a plain-CLR unit test can
    /// substitute a fixed value.
    /// </summary>
    internal Func<CancellationToken, Task<bool>>? OsPrefersDark { get; set; }

    /// <summary>
    /// Returns the parsed preference (<see langword="null"/> when nothing usable was saved) so
    /// the caller can keep its own record (<c>ScribeSettingsStore.ThemePreference</c>) current,
    /// mirroring the toggle component's own "only write a key the caller actually has a value
    /// for" rule. The resolved theme is always applied, falling back to the preference's
    /// default value when nothing usable was saved.
    /// </summary>
    internal async Task<ThemeSettings.ThemePreference?> ApplyAsync(string? stored, CancellationToken cancellationToken)
    {
        var preference = WebSessionPreferences.ParseThemePreference(stored);
        // A null parse result becomes the enum's default member, which then goes through the same
        // switch as any saved value.
        var theme = await ResolveAsync(preference.GetValueOrDefault(), cancellationToken)
            .ConfigureAwait(false);
        // The resolved theme is set before ApplyCurrentAsync pushes the current theme to the page,
        // so the apply sees the restored value.
        await _theme.SetAsync(theme, cancellationToken).ConfigureAwait(false);
        await _theme.ApplyCurrentAsync(cancellationToken).ConfigureAwait(false);
        return preference;
    }

    private async Task<AppTheme> ResolveAsync(
        ThemeSettings.ThemePreference preference,
        CancellationToken cancellationToken)
    {
        return preference switch
        {
            ThemeSettings.ThemePreference.Light => AppTheme.Light,
            ThemeSettings.ThemePreference.Dark => AppTheme.Dark,
            _ => await (OsPrefersDark?.Invoke(cancellationToken) ?? Task.FromResult(false)).ConfigureAwait(false)
                ? AppTheme.Dark
                : AppTheme.Light,
        };
    }
}
