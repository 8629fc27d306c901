/*
 * Renders a device's diagnostics as two details disclosures in one container: a table of
 * per-domain storage figures and an ordered list of recent log lines. Each disclosure's toggle
 * event flips a private flag, and the table or list is built only while that flag is set, so
 * closed sections render nothing beyond their summary. Missing data at either level (no breakdown,
 * null log) falls back to a short empty message instead of an empty table or list.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device;

public class DeviceDiagnosticsSurface : ComponentBase
{
    // Two collapsible disclosures inside one zoomable surface: per-domain storage savings and the
    // device's recent log lines. Each renders its content only while open.
    private bool _domainsOpen;

    /// <summary>
    /// Tracks the log disclosure the same way the domains flag tracks the storage table; both start
    /// false, matching a details element rendered without an open attribute.
    /// </summary>
    private bool _logOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "device-diagnostics-surface");
        builder.AddAttribute(2, "data-testid", "device-diagnostics-surface");
        builder.AddAttribute(3, "data-zoom-target", "device-diagnostics-surface");

        builder.OpenElement(4, "details");
        builder.AddAttribute(5, "class", "device-diagnostics-domains device-disclosure");
        // The browser opens and closes the details element itself; this handler only flips the
        // flag, and because the callback targets this component, the re-render that follows adds
        // or drops the table.
        builder.AddAttribute(6, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, OnDomainsToggled));
        builder.AddMarkupContent(7, "<summary class=\"device-diagnostics-subtitle device-disclosure-summary\">Per-domain storage</summary>");
        if (_domainsOpen)
        {
            var breakdown = Device.DomainBreakdown;
            // A null breakdown and an empty one both fall through to the empty message.
            if (breakdown is { Count: > 0 })
            {
                builder.OpenElement(8, "table");
                builder.AddAttribute(9, "class", "device-diagnostics-table");
                // The five header columns follow the order of the cells written per row below:
                // name, unoptimized, actual, saved, files deleted.
                builder.AddMarkupContent(10, "<thead><tr><th>Domain</th>\r\n                        <th>Declared</th>\r\n                        <th>Actual</th>\r\n                        <th>Saved</th>\r\n                        <th>Files removed</th></tr></thead>\r\n                ");
                builder.OpenElement(11, "tbody");
                // Rows come biggest saver first; see OrderedDomains for the tie-break.
                foreach (var domain in OrderedDomains(breakdown))
                {
                    builder.OpenElement(12, "tr");
                    builder.AddAttribute(13, "class", "device-diagnostics-row");
                    builder.OpenElement(14, "td");
                    builder.AddAttribute(15, "class", "device-diagnostics-domain");
                    builder.AddContent(16, domain.Key);
                    builder.CloseElement();
                    builder.AddMarkupContent(17, "\r\n                            ");
                    builder.OpenElement(18, "td");
                    builder.AddAttribute(19, "data-figure", "unoptimized");
                    builder.AddContent(20, Bytes(domain.Value.UnoptimizedBytes));
                    builder.CloseElement();
                    builder.AddMarkupContent(21, "\r\n                            ");
                    builder.OpenElement(22, "td");
                    builder.AddAttribute(23, "data-figure", "actual");
                    builder.AddContent(24, Bytes(domain.Value.ActualBytes));
                    builder.CloseElement();
                    builder.AddMarkupContent(25, "\r\n                            ");
                    builder.OpenElement(26, "td");
                    builder.AddAttribute(27, "data-figure", "saved");
                    builder.AddContent(28, Bytes(domain.Value.BytesSaved));
                    builder.CloseElement();
                    builder.AddMarkupContent(29, "\r\n                            ");
                    builder.OpenElement(30, "td");
                    builder.AddAttribute(31, "data-figure", "files-deleted");
                    // The file count is written as a raw number, unlike the three byte figures,
                    // which go through Bytes.
                    builder.AddContent(32, domain.Value.FilesDeleted);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(33, "<span class=\"device-diagnostics-empty\">No domain breakdown available.</span>");
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(34, "\r\n\r\n    ");

        builder.OpenElement(35, "details");
        builder.AddAttribute(36, "class", "device-diagnostics-log device-disclosure");
        builder.AddAttribute(37, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, OnLogToggled));
        builder.AddMarkupContent(38, "<summary class=\"device-diagnostics-subtitle device-disclosure-summary\">Recent log</summary>");
        if (_logOpen)
        {
            // LogLines is never null, so a null RecentLog reaches this empty-message branch too.
            if (LogLines.Count == 0)
            {
                builder.AddMarkupContent(39, "<span class=\"device-diagnostics-empty\">No log entries.</span>");
            }
            else
            {
                builder.OpenElement(40, "ol");
                builder.AddAttribute(41, "class", "device-diagnostics-log-lines");
                foreach (var entry in LogLines)
                {
                    builder.OpenElement(42, "li");
                    // The level text is shown raw in the line below; only the class suffix is
                    // normalized through LevelCssClass.
                    builder.AddAttribute(43, "class", $"device-diagnostics-log-line level-{LevelCssClass(entry.Level)}");
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "device-diagnostics-log-time");
                    // The "u" pattern with invariant culture writes year-month-day
                    // hour:minute:second followed by Z, giving the same layout whatever the user's
                    // locale.
                    builder.AddContent(46, entry.TimestampUtc.ToString("u", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    builder.AddMarkupContent(47, "\r\n                        ");
                    builder.OpenElement(48, "span");
                    builder.AddAttribute(49, "class", "device-diagnostics-log-level");
                    builder.AddContent(50, entry.Level);
                    builder.CloseElement();
                    builder.AddMarkupContent(51, "\r\n                        ");
                    builder.OpenElement(52, "span");
                    builder.AddAttribute(53, "class", "device-diagnostics-log-message");
                    builder.AddContent(54, entry.Message);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Called on every toggle event, so the flag follows the element only as long as each open or
    /// close raises exactly one event.
    /// </summary>
    private void OnDomainsToggled()
    {
        _domainsOpen = !_domainsOpen;
    }

    private void OnLogToggled()
    {
        _logOpen = !_logOpen;
    }

    /// <summary>
    /// The device whose diagnostics are shown.
    /// </summary>
    [Parameter, EditorRequired] public DeviceInfo Device { get; set; } = default!;

    /// <summary>
    /// The recent log lines to display, or <c>null</c> when there are none.
    /// </summary>
    [Parameter] public IReadOnlyList<DeviceLogEntry>? RecentLog { get; set; }

    /// <summary>
    /// Substitutes a shared empty array for null so render code can read Count and enumerate
    /// without a null check.
    /// </summary>
    private IReadOnlyList<DeviceLogEntry> LogLines => RecentLog ?? Array.Empty<DeviceLogEntry>();

    /// <summary>
    /// Sort the domain-savings map biggest saver first, with an ordinal domain-name tie-break.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, DomainSavings>> OrderedDomains(
        IReadOnlyDictionary<string, DomainSavings> breakdown)
        => breakdown.OrderByDescending(kvp => kvp.Value.BytesSaved)
            .ThenBy(kvp => kvp.Key, StringComparer.Ordinal);

    /// <summary>Render a byte count human-readably with the shared <see cref="ByteSizeFormatter"/>.</summary>
    private static string Bytes(long value) => ByteSizeFormatter.Format(value);

    /// <summary>Map a device log line's level name to a CSS class suffix — any unknown level maps to
    /// <c>info</c>.</summary>
    private static string LevelCssClass(string level) => level switch
    {
        "ERR" or "FTL" => "error",
        "WRN" => "warn",
        "DBG" or "VRB" => "debug",
        _ => "info"
    };
}
