using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Devices.Contracts;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Lets a customer report an extraction that is taking far too long, by handing them a report of the
/// device's per-step timings.
/// </summary>
/// <remarks>
/// <para>
/// Two surfaces: the Device menu item (<see cref="AsMenuItems"/>) that generates and saves the full
/// report, and the Settings → Diagnostics panel that explains why a report helps and opens the support
/// email mailto with a summary in the body and the full report as a downloaded attachment.
/// </para>
/// <para>
/// The report builds on the device, in the service — the only place that holds the message store — and
/// comes back as structured data (<see cref="WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDiagnosticsHarvestResponse"/>).
/// This component writes the text or copies it to the clipboard, and assembles the email body from the
/// same data. The email is best-effort and unauthenticated; the file is the bulletproof channel.
/// </para>
/// </remarks>
public partial class ExtractionDiagnostics : ComponentBase
{
    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>The device to report on. <c>null</c> when it has never finished an extraction.</summary>
    [Parameter]
    public DeviceInfo? Device { get; set; }

    /// <summary>When set, renders as rows inside the Device options menu; otherwise as a Settings section.</summary>
    [Parameter]
    public bool AsMenuItems { get; set; }

    private DeviceInfo? _device;
    private string _storageRoot = string.Empty;
    private bool _busy;
    private string? _status;

    /// <summary>
    /// The suggested name for the saved report. The service sends the exact name the copy in the app
    /// asks the user to attach — it is what lets us match a file in their inbox to a diagnosing extraction.
    /// </summary>
    private string? _reportFileName;

    private ExtractionTimingsDto? _timings;
    private string? _serviceVersion;

    /// <summary>The mailto link for the email composed from this device's timings.</summary>
    private string DiagnosticsUri
    {
        get
        {
            // The property is rebuilt on every render, so the mailto always reflects the current
            // timings and the last harvested file name.
            var input = new ExtractionDiagnosticsInput
            {
                AppVersion          = SupportMailto.AppVersion(),
                ServiceVersion      = _serviceVersion,
                StorageRootShape    = ExtractionDiagnosticsReport.ShapeStorageRoot(_storageRoot),
                DatabaseSizeBytes   = _device?.ExtractionDbSizeBytes ?? 0,
                TotalRunSeconds     = (long)(_device?.LastBackupDuration?.TotalSeconds ?? 0),
                MessageCount        = _timings?.MessageCount,
                ChatCount           = _timings?.ChatCount,
                AttachmentCount     = _timings?.AttachmentCount,
                PhaseTimings        = Rows(_timings?.PhaseTimings),
                SubPhaseTimings     = Rows(_timings?.SubPhaseTimings),
                BackupPhaseTimings  = Rows(_timings?.BackupPhaseTimings),
            };

            // _reportFileName stays null until a harvest has run, so the email names the
            // attachment only after a save or copy.
            return SupportMailto.BuildDiagnosticsUri(input, _reportFileName);
        }
    }

    /// <summary>Takes over the supplied <see cref="Device"/> and reads its timings when it changed or none are loaded.</summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Device is null)
        {
            return;
        }

        // Udid is compared ordinally, so two ids that differ only in case count as different
        // devices and the status and timings are reset.
        var deviceChanged = !string.Equals(_device?.Udid, Device.Udid, StringComparison.Ordinal);
        _device = Device;

        // A stale status line from another device would read as if it described this one, so it is
        // cleared only when the device changes.
        if (deviceChanged)
        {
            _status = null;
        }

        // A re-render with the same device keeps the loaded timings; they are read again only
        // after a device change or after an earlier read came back null.
        if (deviceChanged || _timings is null)
        {
            _timings = await ReadTimingsAsync(Device.Udid);
        }
    }

    /// <summary>Reads the timing record for a device, or <c>null</c> when there is none.</summary>
    private async Task<ExtractionTimingsDto?> ReadTimingsAsync(string udid)
    {
        // When no device client is registered, the component still renders the hint and the empty
        // state rather than failing.
        if (ServiceProvider.GetService(typeof(IDeviceClient)) is not IDeviceClient devices)
        {
            return null;
        }

        try
        {
            return await devices.GetExtractionTimingsAsync(udid).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // No record, or the service is away. The hint still renders.
            return null;
        }
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // This runs only for the standalone Settings surface; when the menu supplies Device,
        // OnParametersSetAsync does the loading instead.
        if (Device is null && ServiceProvider.GetService(typeof(IDeviceClient)) is IDeviceClient devices)
        {
            // The Settings surface stands alone. Prefer the customer's chosen device over the first
            // connected one, since this component cannot otherwise see which device the shell selected.
            try
            {
                var provider = ServiceProvider.GetService(typeof(IActiveDeviceProvider)) as IActiveDeviceProvider;
                // An implicit selection is ignored on purpose: without an explicit choice the
                // device stays null and the empty hint shows, rather than reporting on whichever
                // device happens to be first.
                var selectedUdid = provider is { HasExplicitSelection: true } ? provider.CurrentUdid : null;

                var all = await devices.ListDevicesAsync().ConfigureAwait(true);
                // A blank or whitespace selected id means no device, even when ListDevicesAsync
                // returns some.
                _device = string.IsNullOrWhiteSpace(selectedUdid)
                    ? null
                    : all.FirstOrDefault(d => string.Equals(d.Udid, selectedUdid, StringComparison.Ordinal));

                if (_device is not null)
                {
                    _timings = await devices.GetExtractionTimingsAsync(_device.Udid).ConfigureAwait(true);
                }
            }
            catch (Exception)
            {
                // No device, or the service is away. The hint says so rather than the feature vanishing.
                _device = null;
                // Both fields are reset together so a device is never shown with timings that
                // belong to some other device, or with none half-read.
                _timings = null;
            }
        }

        // Settings are read even when no device was found, so a later device from parameters still
        // gets the storage shape and service version.
        if (ServiceProvider.GetService(typeof(ISettingsClient)) is ISettingsClient settings)
        {
            try
            {
                var snapshot = await settings.GetSettingsAsync().ConfigureAwait(true);
                _storageRoot = snapshot.StorageRoot;

                // If the settings read throws, _storageRoot keeps whatever was read before the
                // failure, and the version may stay null; the report goes out with the gaps.
                _serviceVersion = await settings.GetServiceVersionAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
                // The report goes out without whatever could not be read.
            }
        }
    }

    /// <summary>Renders the diagnostics offer.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (AsMenuItems)
        {
            // The menu rows appear only once timings exist; there is no empty-state row in the
            // menu.
            if (_timings is not null)
            {
                __builder.OpenElement(0, "button");
                __builder.AddAttribute(1, "type", "button");
                __builder.AddAttribute(2, "class", "device-menu-item device-cmd-diagnostics");
                __builder.AddAttribute(3, "role", "menuitem");
                __builder.AddAttribute(4, "data-testid", "device-cmd-diagnostics");
                // Both actions share one _busy flag, so saving and copying cannot run at the same
                // time.
                __builder.AddAttribute(5, "disabled", _busy);
                __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveReportAsync));
                __builder.AddMarkupContent(7, "\r\n            Save diagnostics report\r\n        ");
                __builder.CloseElement();
                __builder.AddMarkupContent(8, "\r\n        ");
                __builder.OpenElement(9, "button");
                __builder.AddAttribute(10, "type", "button");
                __builder.AddAttribute(11, "class", "device-menu-item device-cmd-diagnostics-copy");
                __builder.AddAttribute(12, "role", "menuitem");
                __builder.AddAttribute(13, "data-testid", "device-cmd-diagnostics-copy");
                __builder.AddAttribute(14, "disabled", _busy);
                __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyReportAsync));
                __builder.AddMarkupContent(16, "\r\n            Copy diagnostics report\r\n        ");
                __builder.CloseElement();
                if (_status is not null)
                {
                    __builder.OpenElement(17, "p");
                    __builder.AddAttribute(18, "class", "device-menu-status");
                    __builder.AddAttribute(19, "data-testid", "device-cmd-diagnostics-status");
                    __builder.AddContent(20, _status);
                    __builder.CloseElement();
                }
            }
        }
        else
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "settings-extraction-diagnostics");
            __builder.AddAttribute(23, "data-testid", "settings-extraction-diagnostics");
            __builder.AddMarkupContent(24, "<h3 class=\"settings-section-title\">Extraction diagnostics</h3>\r\n        ");
            __builder.AddMarkupContent(25, "<p class=\"settings-experimental-hint\" data-testid=\"settings-extraction-diagnostics-hint\">\r\n            If an extraction is taking a long time, this sends us its per-step timings. It includes counts,\r\n            durations and the shape of your storage path — never your messages, attachments or contacts.\r\n        </p>");
            // With no device there is nothing to harvest, so the send link and both buttons are
            // left out rather than shown disabled.
            if (_device is null)
            {
                __builder.AddMarkupContent(26, "<p class=\"settings-general-loading\" data-testid=\"settings-extraction-diagnostics-empty\">\r\n                No device has finished an extraction yet, so there are no timings to send.\r\n            </p>");
            }
            else
            {
                __builder.OpenElement(27, "a");
                __builder.AddAttribute(28, "class", "settings-action-link");
                __builder.AddAttribute(29, "data-testid", "settings-extraction-diagnostics-send");
                __builder.AddAttribute(30, "href", DiagnosticsUri);
                __builder.AddAttribute(31, "target", "_blank");
                __builder.AddAttribute(32, "rel", "noopener noreferrer");
                __builder.AddAttribute(33, "title", "Send extraction diagnostics");
                __builder.AddMarkupContent(34, "\r\n                Send extraction diagnostics\r\n            ");
                __builder.CloseElement();
                __builder.OpenElement(35, "div");
                __builder.AddAttribute(36, "class", "settings-diagnostics-actions");
                __builder.OpenElement(37, "button");
                __builder.AddAttribute(38, "type", "button");
                __builder.AddAttribute(39, "class", "settings-diagnostics-action");
                __builder.AddAttribute(40, "data-testid", "settings-extraction-diagnostics-save");
                __builder.AddAttribute(41, "disabled", _busy);
                __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveReportAsync));
                __builder.AddMarkupContent(43, "\r\n                    Save full report\r\n                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(44, "\r\n                ");
                __builder.OpenElement(45, "button");
                __builder.AddAttribute(46, "type", "button");
                __builder.AddAttribute(47, "class", "settings-diagnostics-action");
                __builder.AddAttribute(48, "data-testid", "settings-extraction-diagnostics-copy");
                __builder.AddAttribute(49, "disabled", _busy);
                __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyReportAsync));
                __builder.AddMarkupContent(51, "\r\n                    Copy full report\r\n                ");
                __builder.CloseElement();
                __builder.CloseElement();
                if (_status is not null)
                {
                    __builder.OpenElement(52, "p");
                    __builder.AddAttribute(53, "class", "settings-diagnostics-status");
                    __builder.AddAttribute(54, "data-testid", "settings-extraction-diagnostics-status");
                    __builder.AddContent(55, _status);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
    }

    // Report

    /// <summary>Saves the full report as a downloadable file — the channel a bug report is sent through.</summary>
    private async Task SaveReportAsync()
    {
        _busy = true;
        _status = null;

        try
        {
            var report = await HarvestAsync().ConfigureAwait(true);
            // An empty string is treated the same as a missing report, so no zero-byte file is
            // ever saved.
            if (report?.Content is not { Length: > 0 } content)
            {
                // The service's own error text is preferred when it gave one, since it says why
                // the report failed.
                _status = report?.ErrorMessage is { Length: > 0 } error ? error : "The report could not be generated.";
                return;
            }

            // The fallback name applies only when the service gave content but no name.
            var fileName = report.FileName ?? "diagnostics.txt";
            var module = await Js.InvokeAsync<IJSObjectReference>("import", "./weltavio-export.js").ConfigureAwait(true);
            await module.InvokeVoidAsync(
                "saveArtifact",
                fileName,
                "text/plain",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(content))).ConfigureAwait(true);

            // No claim that the file has reached the inbox.
            _status = $"Saved {fileName} to your downloads. Attach it to your email.";
        }
        catch (Exception)
        {
            _status = "The report could not be saved.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Copies the full report to the clipboard — the fallback when there is nowhere to save a file.</summary>
    private async Task CopyReportAsync()
    {
        _busy = true;
        _status = null;

        try
        {
            var report = await HarvestAsync().ConfigureAwait(true);
            if (report?.Content is not { Length: > 0 } content)
            {
                _status = report?.ErrorMessage is { Length: > 0 } error ? error : "The report could not be generated.";
                return;
            }

            // A missing clipboard service and a copy that returns false both end in the same
            // failure message.
            var copied = ServiceProvider.GetService(typeof(IClipboardInterop)) is IClipboardInterop clipboard
                         && await clipboard.CopyTextAsync(content).ConfigureAwait(true);

            _status = copied
                ? "The full report is on your clipboard. Paste it into your email."
                : "The report could not be copied.";
        }
        catch (Exception)
        {
            _status = "The report could not be copied.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks the service to build the report, and remembers the file name it chose so the copy in the app
    /// and the name on disk cannot drift apart.
    /// </summary>
    private async Task<WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDiagnosticsHarvestResponse?> HarvestAsync()
    {
        // Called with no device, this returns null and the callers show the generic "could not be
        // generated" message.
        if (_device is null)
        {
            return null;
        }

        if (ServiceProvider.GetService(typeof(IDeviceClient)) is not IDeviceClient devices)
        {
            return null;
        }

        var response = await devices.GetDiagnosticsHarvestAsync(new WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDiagnosticsHarvestRequest
        {
            Udid                = _device.Udid,
            AppVersion          = SupportMailto.AppVersion(),
            ServiceVersion      = _serviceVersion,
            StorageRootShape    = ExtractionDiagnosticsReport.ShapeStorageRoot(_storageRoot),
            DatabaseSizeBytes   = _device.ExtractionDbSizeBytes,
            TotalRunSeconds     = (long)(_device.LastBackupDuration?.TotalSeconds ?? 0),
        }).ConfigureAwait(true);

        // An empty or missing name leaves the last good name in place, so a failed harvest does
        // not wipe the name the email refers to.
        if (response?.FileName is { Length: > 0 } fileName)
        {
            _reportFileName = fileName;
        }

        return response;
    }

    /// <summary>Converts the wire rows into the shared report's rows.</summary>
    private static IReadOnlyList<ExtractionPhaseTiming> Rows(IReadOnlyList<ExtractionPhaseTimingDto>? rows) =>
        rows is null
            ? Array.Empty<ExtractionPhaseTiming>()
            : rows.Select(r => new ExtractionPhaseTiming(r.PhaseName, r.DurationSeconds)).ToList();
}
