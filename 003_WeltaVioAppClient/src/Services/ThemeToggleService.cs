using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Production <see cref="IThemeToggleService"/>: keeps the current theme in memory and pushes it to
/// the inline <c>wwwroot/index.html</c> <c>weltavioSetTheme</c> function via JS interop. The
/// preference is not persisted, so it resets on page refresh.
/// Callers that want a persisted preference across sessions can subscribe to
/// <see cref="ThemeChanged"/> from a host that owns durable storage.
/// </summary>
public sealed class ThemeToggleService : IThemeToggleService
{
    private const string SetThemeJsFunction = "weltavioSetTheme";

    private readonly IJSRuntime _js;

    /// <summary>Initializes the service with the JS runtime used to apply the theme.</summary>
    /// <param name="js">App JS runtime.</param>
    public ThemeToggleService(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);
        _js = js;
    }

    /// <inheritdoc />
    public AppTheme Current { get; private set; } = AppTheme.Light;

    /// <inheritdoc />
    public event Action<AppTheme>? ThemeChanged;

    /// <inheritdoc />
    public async ValueTask ToggleAsync(CancellationToken ct = default)
    {
        // The theme is flipped in memory before JS is called, so Current changes even when the JS
        // apply fails.
        Current = Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
        await ApplyCurrentAsync(ct).ConfigureAwait(false);
        ThemeChanged?.Invoke(Current);
    }

    /// <inheritdoc />
    public async ValueTask SetAsync(AppTheme theme, CancellationToken ct = default)
    {
        // Setting the same theme returns early with no JS call and no ThemeChanged event.
        if (Current == theme)
        {
            return;
        }

        Current = theme;
        await ApplyCurrentAsync(ct).ConfigureAwait(false);
        ThemeChanged?.Invoke(Current);
    }

    /// <inheritdoc />
    public async ValueTask ApplyCurrentAsync(CancellationToken ct = default)
    {
        try
        {
            // Cancellation through ct is not caught here and propagates to the caller, leaving
            // Current already updated.
            await _js.InvokeVoidAsync(SetThemeJsFunction, ct, ToSlug(Current)).ConfigureAwait(false);
        }
        catch (JSException)
        {
            // Tolerate the JS side going away mid-call (for example a disposed circuit); the in-memory
            // theme stays current and is applied again on the next call.
        }
        catch (InvalidOperationException)
        {
            // The JS runtime is unavailable (pre-prerender or disconnected); the in-memory theme stays current.
        }
    }

    /// <summary>
    /// Every theme other than Dark maps to "light".
    /// </summary>
    private static string ToSlug(AppTheme theme) => theme == AppTheme.Dark ? "dark" : "light";
}
