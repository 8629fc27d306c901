using WeltaVio.App.Client.Components.Settings;
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The Messages page's own, page-local subscription to the pane toggles' persisted
/// visibility — seeds from <see cref="ISettingsClient.GetSettingsAsync"/> on pane start
/// and re-reads on the same <see cref="ServiceSettingsChangedEvent"/> hub-push the Settings
/// page's own reload uses, so a toggle flipped on the other page shows up here without a
/// programmatic navigation. Mirrors <c>PreviewsPaneChrome.PreviewsAvailability</c>: a
/// missing or faulted hub subscription degrades gracefully (the seed-once value simply
/// stops being refreshed live), never fails the pane's own initialization.
/// </summary>
internal sealed class PaneToggleVisibility : IDisposable
{
    /// <summary>
    /// Every dependency is resolved optionally through GetService. A missing client or event source
    /// disables that part instead of failing the page.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly Func<Task> _onChanged;
    private ISettingsClient? _settings;
    private IDisposable? _subscription;
    private SettingsTogglePersister? _persister;

    internal PaneToggleVisibility(IServiceProvider services, Func<Task> onChanged)
    {
        _services = services;
        // Invoked after each live reload so the page can re-render with the new values.
        _onChanged = onChanged;
    }

    // Defaults stay true until the seed load or an upload lands, so a toggle never
    // flickers off while the page is still initializing (matches the pre-slice behavior
    // for a device that simply has not loaded/applied a setting yet).
    internal bool ShowDateTime { get; private set; } = true;
    internal bool ShowTapbacks { get; private set; } = true;
    internal bool ShowDeleted { get; private set; } = true;
    internal bool ShowUnknown { get; private set; } = true;

    // Advanced, default-off — not one of the four default-on compact-header toggles
    // above; it keeps the last known value, or default-off while the seed hasn't loaded.
    internal bool ShowDeletedMessages { get; private set; }

    internal async Task StartAsync()
    {
        // With no settings client, the toggles keep their defaults and no persister exists.
        // SetShowDeletedMessagesAsync then only changes the local value.
        if (_services.GetService(typeof(ISettingsClient)) is not ISettingsClient settings)
        {
            return;
        }

        _settings = settings;
        // The shared mutator, not an inline copy of the read-apply-verify-persist-with-rollback
        // flow (that already double-bootstrapped once, when NotificationsPaneSection and this
        // file each carried their own copy) — the same bounded canary-backoff policy
        // NotificationsPaneSection/PreviewsPage use.
        _persister = new SettingsTogglePersister(settings);
        // The seed load runs before subscribing, so the values are in place before any push can
        // trigger a refresh.
        await LoadAsync();
        await SubscribeAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // On a failed read, every property keeps its previous value, which before the first
            // success means the defaults.
            SettingsSnapshot snapshot = await _settings!.GetSettingsAsync();
            ShowDateTime = snapshot.ShowDateTimeToggle;
            ShowTapbacks = snapshot.ShowTapbacksToggle;
            ShowDeleted = snapshot.ShowDeletedToggle;
            ShowUnknown = snapshot.ShowUnknownToggle;
            ShowDeletedMessages = snapshot.ShowDeletedMessages;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates to the caller.
            Warn("Pane toggle visibility could not be read: " + ex.Message);
        }
    }

    private async Task SubscribeAsync()
    {
        if (_services.GetService(typeof(ISettingsEventSource)) is not ISettingsEventSource source)
        {
            return;
        }

        try
        {
            await source.EnsureStartedAsync(CancellationToken.None);
            // The handler starts RefreshAsync without awaiting it. LoadAsync logs its own read
            // failures, and the hub callback returns immediately.
            _subscription = source.SubscribeSettingsChanged(changed => _ = RefreshAsync());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The live refresh stays off for this pane. The seeded values remain.
            Warn("Pane toggle live-refresh subscription failed to start: " + ex.Message);
        }
    }

    /// <summary>
    /// Menu-local persistence — the same persist-the-one-value shape as
    /// <see cref="NotificationsPaneSection.SetShowDeletedMessagesAsync"/> (not the
    /// four default-on compact-header toggles this page exposes alongside it), since
    /// that menu, not the compact header, is where this setting's control lives (the
    /// Settings page owns its own rendering of the same key).
    /// </summary>
    internal async Task SetShowDeletedMessagesAsync(bool value)
    {
        // The local value changes first, so the UI follows the click even when persistence is
        // missing or fails. It is not reverted on failure.
        ShowDeletedMessages = value;
        if (_settings is null || _persister is null)
        {
            return;
        }

        try
        {
            // The current snapshot is re-read so only ShowDeletedMessages changes and every other
            // stored setting is sent back as stored.
            SettingsSnapshot current = await _settings.GetSettingsAsync();
            await _persister.PersistAsync(current with { ShowDeletedMessages = value });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Warn("Show-deleted-messages preference could not be saved: " + ex.Message);
        }
    }

    private async Task RefreshAsync()
    {
        await LoadAsync();
        await _onChanged();
    }

    private void Warn(string message)
    {
        // With no diagnostics log registered, warnings are dropped silently.
        if (_services.GetService(typeof(IClientDiagnosticsLog)) is IClientDiagnosticsLog log)
        {
            log.Log(
                ClientLogLevel.Warning,
                "LiveUpdates",
                message,
                deviceUdid: null);
        }
    }

    public void Dispose()
    {
        // Only the hub subscription is released. A refresh already running may still call
        // onChanged.
        _subscription?.Dispose();
    }
}
