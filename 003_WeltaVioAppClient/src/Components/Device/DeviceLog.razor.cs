/*
 * Shows a device's recent log lines as an ordered list with a Refresh button, fetched through the
 * supplied client. ReloadAsync is the single fetch path: it runs whenever parameters are set and
 * on each button click, and it sets _loading for the length of the call. BuildRenderTree reads
 * _loading and _entries to choose between a loading note, an empty note and the list. Client and
 * DeviceUdid must be set before the first parameter pass, because that pass already triggers a
 * fetch.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.Diagnostics;

namespace WeltaVio.App.Client.Components.Device
{
    /// <summary>
    /// The per-device log pane: the device's recent log lines, capped at
    /// <see cref="MaxLines"/>, with a refresh button.
    /// </summary>
    public class DeviceLog : ComponentBase
    {
        /// <summary>The client the log is fetched through.</summary>
        [Parameter, EditorRequired] public IDeviceClient? Client { get; set; }

        /// <summary>The device's UDID.</summary>
        [Parameter, EditorRequired] public string DeviceUdid { get; set; } = string.Empty;

        /// <summary>Cap on the lines fetched.</summary>
        [Parameter] public int MaxLines { get; set; } = 500;

        /// <summary>
        /// Starts as an empty array rather than null so the render can test Count directly. Each
        /// successful fetch replaces it whole, and a fetch that throws leaves it unchanged.
        /// </summary>
        private IReadOnlyList<DeviceLogEntry> _entries = System.Array.Empty<DeviceLogEntry>();
        private bool _loading;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device-log");
            builder.AddAttribute(2, "data-testid", "device-log");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "device-log-header");
            builder.AddMarkupContent(5, "<span class=\"device-log-title\">Device log</span>\r\n        ");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "device-log-refresh");
            // Disabling the button while a fetch is in flight keeps a second click from starting
            // an overlapping reload.
            builder.AddAttribute(9, "disabled", _loading);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
            builder.AddContent(11, "Refresh");
            builder.CloseElement();
            builder.CloseElement();

            // Loading takes precedence, so the earlier entries are hidden during a refresh rather
            // than shown beside the loading note.
            if (_loading)
            {
                builder.AddMarkupContent(12, "<span class=\"device-log-loading\">Loading…</span>");
            }
            else if (_entries.Count == 0)
            {
                builder.AddMarkupContent(13, "<span class=\"device-log-empty\">No log entries.</span>");
            }
            else
            {
                builder.OpenElement(14, "ol");
                builder.AddAttribute(15, "class", "device-log-lines");
                // Sequence numbers 16 to 28 repeat on each pass of the loop, as render-tree
                // diffing expects. Since no keys are given, rows are matched by position.
                foreach (var entry in _entries)
                {
                    builder.OpenElement(16, "li");
                    builder.AddAttribute(17, "class", "device-log-line level-" + LevelCssClass(entry.Level));

                    builder.OpenElement(18, "span");
                    builder.AddAttribute(19, "class", "device-log-time");
                    // The invariant culture and the "u" pattern give the same sortable timestamp
                    // text, with a trailing Z, whatever the browser's culture.
                    builder.AddContent(20, entry.TimestampUtc.ToString("u", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    builder.AddMarkupContent(21, "\r\n                    ");

                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "device-log-level");
                    builder.AddContent(24, entry.Level);
                    builder.CloseElement();
                    builder.AddMarkupContent(25, "\r\n                    ");

                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "device-log-message");
                    builder.AddContent(28, entry.Message);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Runs on every parameter set, including when a parent re-renders with the same UDID, so
        /// each such pass fetches again. The framework renders once the await yields, which is when
        /// the loading note appears.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await ReloadAsync();
        }

        private async Task ReloadAsync()
        {
            _loading = true;
            try
            {
                // MaxLines goes straight to the client as the line cap. With
                // CancellationToken.None the fetch cannot be cancelled from here.
                _entries = await Client!.GetDeviceLogAsync(DeviceUdid, MaxLines, CancellationToken.None);
            }
            finally
            {
                // The finally clears the flag even when the client throws. The exception then
                // propagates to the caller, and the previous entries remain.
                _loading = false;
            }
        }

        /// <summary>
        /// Maps the level code to a CSS suffix, case-sensitively: "ERR" gives "level-error", while
        /// "err", an unknown code or null all fall through to "info".
        /// </summary>
        private static string LevelCssClass(string level) => level switch
        {
            "ERR" or "FTL" => "error",
            "WRN" => "warn",
            "DBG" or "VRB" => "debug",
            _ => "info",
        };
    }
}
