/*
 * Shows the active device's recent log lines with a Refresh button. LoadAsync runs once on
 * initialization and again on each Refresh click. It reads the device id from
 * IActiveDeviceProvider, fetches up to MaxLines entries through ISettingsClient, and stores the
 * snapshot and the id in fields. BuildRenderTree then picks exactly one state to show from _busy,
 * _udid and _log, checked in a fixed order. While a fetch is running the button is disabled.
 */
using WeltaVio.App.Client.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Displays the last <see cref="MaxLines"/> log lines of the target device
/// as a simple numbered/zoomable list. Read-only, with a Refresh button
/// (no live auto-refresh). <c>data-testid="settings-logs"</c>, with children
/// <c>settings-logs-loading</c> / <c>settings-logs-lines</c> /
/// <c>settings-logs-truncated</c> / <c>settings-logs-empty</c> /
/// <c>settings-logs-no-device</c> / <c>settings-logs-error</c> and
/// <c>settings-logs-refresh</c> for the button.
/// </summary>
public class LogsViewer : ComponentBase
{
    /// <summary>
    /// Passed to GetDeviceLogAsync as the line limit on every fetch.
    /// </summary>
    private const int MaxLines = 500;

    [Inject]
    private IActiveDeviceProvider ActiveDevice { get; set; } = default!;

    [Inject]
    private ISettingsClient Settings { get; set; } = default!;

    /// <summary>
    /// Stays null until a fetch completes, or whenever no device is selected.
    /// </summary>
    private DeviceLogSnapshot? _log;
    /// <summary>
    /// Holds the device id captured at the start of the last LoadAsync, so rendering reflects that
    /// load and not the provider's live value.
    /// </summary>
    private string? _udid;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-logs");
        builder.AddAttribute(2, "data-testid", "settings-logs");
        builder.AddAttribute(3, "data-zoom-target", "settings-logs");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "settings-logs-header");
        // The header and its button are always rendered, so Refresh stays reachable in the
        // loading, no-device, error and empty states too.
        builder.AddMarkupContent(6, "<h3 class=\"settings-section-title\">Logs</h3>\r\n        ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "settings-logs-refresh");
        builder.AddAttribute(10, "data-testid", "settings-logs-refresh");
        // Disables the button during a fetch, so clicks cannot start overlapping loads.
        builder.AddAttribute(11, "disabled", _busy);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddMarkupContent(13, "\r\n            Refresh\r\n        ");
        builder.CloseElement();
        builder.CloseElement();

        // The loading text appears only on a first load; during a refresh the old snapshot stays
        // visible until the new one replaces it.
        if (_busy && _log is null)
        {
            builder.AddMarkupContent(14, "<p class=\"settings-logs-loading\" data-testid=\"settings-logs-loading\">Loading logs…</p>");
        }
        else if (string.IsNullOrWhiteSpace(_udid))
        {
            builder.AddMarkupContent(15, "<p class=\"settings-logs-no-device\" data-testid=\"settings-logs-no-device\">\r\n            Select a device to view its logs.\r\n        </p>");
        }
        else if (_log is { Success: false })
        {
            builder.AddMarkupContent(16, "<p class=\"settings-logs-error\" data-testid=\"settings-logs-error\" role=\"alert\">\r\n            Couldn't load the device logs.\r\n        </p>");
        }
        else if (_log is { Lines.Count: 0 })
        {
            builder.AddMarkupContent(17, "<p class=\"settings-logs-empty\" data-testid=\"settings-logs-empty\">No log entries yet.</p>");
        }
        else if (_log is not null)
        {
            if (_log.Truncated)
            {
                builder.OpenElement(18, "p");
                builder.AddAttribute(19, "class", "settings-logs-truncated");
                builder.AddAttribute(20, "data-testid", "settings-logs-truncated");
                builder.AddMarkupContent(21, "\r\n                Showing the most recent ");
                // Shows how many lines were actually returned, so with truncation this is at most
                // MaxLines, for example 500.
                builder.AddContent(22, _log.Lines.Count);
                builder.AddMarkupContent(23, " lines.\r\n            ");
                builder.CloseElement();
            }

            builder.OpenElement(24, "ol");
            builder.AddAttribute(25, "class", "settings-logs-lines");
            builder.AddAttribute(26, "data-testid", "settings-logs-lines");
            foreach (var line in _log.Lines)
            {
                // The sequence numbers inside the loop are the same constants on every pass, as
                // Blazor's diffing expects for code emitted in a loop.
                builder.OpenElement(27, "li");
                builder.AddAttribute(28, "class", "settings-logs-line");
                builder.AddAttribute(29, "data-testid", "settings-logs-line");

                builder.OpenElement(30, "time");
                builder.AddAttribute(31, "class", "settings-logs-line-time");
                builder.AddContent(32, FormatUtc(line.TimestampUtc));
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n                    ");

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "settings-logs-line-level settings-logs-level-" + LevelSlug(line.Level));
                // Displays the raw level text; only the CSS class is normalized by LevelSlug.
                builder.AddContent(36, line.Level);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                    ");

                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "settings-logs-line-message");
                builder.AddContent(40, line.Message);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Reads the provider again on every call, so a Refresh picks up a device change.
        _udid = ActiveDevice.CurrentUdid;
        if (string.IsNullOrWhiteSpace(_udid))
        {
            // Clears any previous device's lines without calling the service.
            _log = null;
            return;
        }

        _busy = true;
        try
        {
            _log = await Settings.GetDeviceLogAsync(_udid, MaxLines);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// A DateTime of Unspecified kind is treated as local time before conversion. The output is
    /// 24-hour time with whole seconds and no zone suffix.
    /// </summary>
    private static string FormatUtc(DateTime value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Maps a raw level (INFO/WARN/ERROR/DEBUG/OTHER…) to the CSS slug used for colour-coding.</summary>
    private static string LevelSlug(string level) =>
        level?.Trim().ToUpperInvariant() switch
        {
            "ERROR" or "FATAL" or "ERR" => "error",
            "WARN" or "WARNING" => "warn",
            "INFO" or "INFORMATION" => "info",
            "DEBUG" or "TRACE" or "DBG" or "VERBOSE" => "debug",
            _ => "other",
        };
}
