using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Sections;

public partial class DevicesSection : ComponentBase, IDisposable
{
    [Inject] private IActiveDeviceProvider ActiveDevice { get; set; } = default!;
    [Inject] private ISettingsClient Settings { get; set; } = default!;
    [Inject] private IDeviceClient DeviceClient { get; set; } = default!;

    // The single device the base nav switcher considers active. Diagnostics
    // below follow this same selection; users switch devices via the switcher
    // rather than from inside this section, so every per-device surface stays
    // on the shared active device.
    private DeviceInfo? _captureDevice;
    private IReadOnlyList<DeviceInfo> _devices = Array.Empty<DeviceInfo>();
    private IReadOnlyList<DeviceLogEntry>? _recentLog;
    private bool _showDiagnostics;

    // Tail length passed to the device-log endpoint for the diagnostics
    // surface.
    private const int RecentLogLines = 50;

    protected override void OnInitialized()
    {
        ActiveDevice.ActiveDeviceChanged += OnActiveDeviceChanged;
        // Fire-and-forget so initialization stays synchronous; the grid renders at once and
        // diagnostics appear after the explicit StateHasChanged.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await LoadDiagnosticsContextAsync();
            }
            catch (Exception)
            {
                // Diagnostics load is best-effort; the device-manager grid
                // is independent below and its own failure is reported by
                // the wrapping PanelErrorBoundary.
            }

            // Runs even after a failed load, so a gate read as false still renders without the
            // diagnostics block.
            StateHasChanged();
        });
    }

    // Loads the local AppSettings gate first so the device-reading calls below
    // (ListDevicesAsync / diagnostics / storage / log / integrity) only run when
    // the admin opted into exposing per-device diagnostics. With the gate off,
    // _captureDevice stays null and the diagnostics surfaces are not rendered.
    private async Task LoadDiagnosticsContextAsync()
    {
        try
        {
            _showDiagnostics = (await Settings.GetSettingsAsync()).ShowDeviceDiagnostics;
        }
        catch (Exception)
        {
            // A failed settings read counts as the gate being off, so no device calls follow.
            _showDiagnostics = false;
        }

        if (!_showDiagnostics)
        {
            return;
        }

        // Must finish before resolving, since resolution looks the active udid up in this list.
        _devices = await DeviceClient.ListDevicesAsync();
        await ResolveCaptureDeviceAsync();
    }

    // Resolve the active capture device from the same shared
    // IActiveDeviceProvider state the base nav switcher drives — the only
    // capture-device carrier in the shell, so no second switcher is
    // introduced inside this section.
    //
    // Selection is identity-only at this seam: the chosen device's storage,
    // diagnostics, log, and integrity all follow the shared active device.
    private Task ResolveCaptureDeviceAsync()
    {
        var selected = ActiveDevice.CurrentUdid;
        var resolved = selected is not null
            ? _devices.FirstOrDefault(d => string.Equals(d.Udid, selected, StringComparison.Ordinal))
            : null;
        // Falls back to the first listed device when nothing is active or the active udid is not
        // listed; stays null only for an empty list.
        resolved ??= _devices.Count > 0 ? _devices[0] : null;

        // Ordinal comparison on udids; null to null counts as unchanged, so a re-resolve onto the
        // same device keeps the loaded log.
        var captureChanged = !string.Equals(resolved?.Udid, _captureDevice?.Udid, StringComparison.Ordinal);
        _captureDevice = resolved;

        if (captureChanged)
        {
            // Cleared before the reload so the previous device's log is never shown against the
            // new device.
            _recentLog = null;
            return LoadRecentLogAsync();
        }

        return Task.CompletedTask;
    }

    private async Task LoadRecentLogAsync()
    {
        // The change handler can run with the gate off, so this guard keeps the log endpoint
        // untouched then.
        if (!_showDiagnostics || _captureDevice is null)
        {
            return;
        }

        try
        {
            _recentLog = await DeviceClient.GetDeviceLogAsync(
                _captureDevice.Udid,
                RecentLogLines,
                CancellationToken.None);
        }
        catch (Exception)
        {
            // A failed log pull is best-effort; the empty-state copy in the
            // diagnostics surface keeps the section readable.
            _recentLog = null;
        }
    }

    private void OnActiveDeviceChanged(object? sender, EventArgs e)
    {
        // The event may fire off the renderer's context; InvokeAsync marshals the re-resolve and
        // render back onto it.
        _ = InvokeAsync(async () =>
        {
            try
            {
                // The shared switcher changed the active device
                // from another component (or this section programmatically);
                // re-resolve so the diagnostics follow the change rather than
                // keeping the previous selection.
                await ResolveCaptureDeviceAsync();
                StateHasChanged();
            }
            catch (Exception)
            {
                // Keep this subscriber best-effort so a failed re-resolve
                // does not crash the handler.
            }
        });
    }

    /// <summary>
    /// Unsubscribes so the shared provider does not keep this disposed section alive or call into
    /// it.
    /// </summary>
    public void Dispose() => ActiveDevice.ActiveDeviceChanged -= OnActiveDeviceChanged;
}
