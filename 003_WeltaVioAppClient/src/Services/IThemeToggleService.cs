namespace WeltaVio.App.Client.Services;

/// <summary>The page theme; implemented by <see cref="ThemeToggleService"/>.</summary>
public interface IThemeToggleService
{
    AppTheme Current { get; }

    event Action<AppTheme>? ThemeChanged;

    ValueTask ToggleAsync(CancellationToken ct = default);

    ValueTask SetAsync(AppTheme theme, CancellationToken ct = default);

    ValueTask ApplyCurrentAsync(CancellationToken ct = default);
}
