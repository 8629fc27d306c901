/*
 * Shows a per-chat integrity table inside a details disclosure and fetches the report only once
 * the disclosure is open. LoadIfNeededAsync is the single fetch path and is called from both
 * parameter sets and toggles. It skips the call while closed, or when _loadedUdid already matches
 * DeviceUdid, so each device's report is fetched once and reused across open and close. Header
 * clicks reach SortBy through SortableHeader, which updates the sort fields. SortedChats then
 * reorders the fetched rows on each render without changing the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Shared;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models;
using IntegrityReportModel = WeltaVio.Core.Models.IntegrityReport;

namespace WeltaVio.App.Client.Components.Device
{
    /// <summary>
    /// The per-chat integrity report: for every chat, the source, extracted,
    /// resolved and unresolved message counts and a status. Collapsed behind a
    /// disclosure so the card stays compact until the user wants the detail.
    /// </summary>
    public class IntegrityReport : ComponentBase
    {
        /// <summary>The client the report is fetched through.</summary>
        [Parameter, EditorRequired] public IDeviceClient? Client { get; set; }

        /// <summary>The device's UDID the report is fetched for.</summary>
        [Parameter, EditorRequired] public string DeviceUdid { get; set; } = string.Empty;

        /// <summary>
        /// Stays populated when the disclosure closes, and when the UDID changes until the next
        /// successful fetch. It is only drawn while the disclosure is open and not loading.
        /// </summary>
        private IntegrityReportModel? _report;
        private bool _loading;
        private bool _open;
        /// <summary>
        /// The UDID whose report _report holds. It is set only after a fetch succeeds, so a failed
        /// fetch leaves it unchanged and the next open or parameter set tries again.
        /// </summary>
        private string? _loadedUdid;

        // Null = the order the server returned.
        private IntegrityColumn? _sortColumn;
        /// <summary>
        /// Ignored while _sortColumn is null.
        /// </summary>
        private bool _sortDescending;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "device-integrity-report device-disclosure");
            builder.AddAttribute(2, "data-testid", "device-integrity-report");
            builder.AddAttribute(3, "data-zoom-target", "device-integrity-report");
            // The toggle event fires on both opening and closing. OnToggled flips _open to mirror
            // the browser's open state, which this component never sets itself.
            builder.AddAttribute(4, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, OnToggled));
            builder.AddMarkupContent(5, "<summary class=\"device-integrity-summary device-disclosure-summary\">Chats</summary>");

            if (_open)
            {
                if (_loading)
                {
                    builder.AddMarkupContent(6, "<span class=\"device-integrity-loading\">Loading…</span>");
                }
                else if (_report?.Chats is not { Count: > 0 } chats)
                {
                    builder.AddMarkupContent(7, "<span class=\"device-integrity-empty\">No integrity data.</span>");
                }
                else
                {
                    // Each header uses six consecutive sequence numbers, sequence through
                    // sequence+5. The calls below are therefore spaced seven apart with one markup
                    // sequence between them: 12 to 17, then 18, then 19 to 24, and so on up to 47
                    // to 52, leaving 53 next. Adding a parameter here means renumbering every call
                    // after it.
                    void AddHeader(int sequence, IntegrityColumn column, string label)
                    {
                        builder.OpenComponent<SortableHeader<IntegrityColumn>>(sequence);
                        builder.AddComponentParameter(sequence + 1, "Column", column);
                        builder.AddComponentParameter(sequence + 2, "Label", label);
                        builder.AddComponentParameter(sequence + 3, "ActiveColumn", _sortColumn);
                        builder.AddComponentParameter(sequence + 4, "Descending", _sortDescending);
                        // SortableHeader receives the active column and direction to show, plus
                        // SortBy as the callback it invokes with its column.
                        builder.AddComponentParameter(sequence + 5, "OnSort", EventCallback.Factory.Create<IntegrityColumn>(this, SortBy));
                        builder.CloseComponent();
                    }

                    builder.OpenElement(8, "table");
                    builder.AddAttribute(9, "class", "device-integrity-table");

                    builder.OpenElement(10, "thead");
                    builder.OpenElement(11, "tr");
                    AddHeader(12, IntegrityColumn.Chat, "Chat");
                    builder.AddMarkupContent(18, "\r\n                    ");
                    AddHeader(19, IntegrityColumn.Source, "Source");
                    builder.AddMarkupContent(25, "\r\n                    ");
                    AddHeader(26, IntegrityColumn.Extracted, "Extracted");
                    builder.AddMarkupContent(32, "\r\n                    ");
                    AddHeader(33, IntegrityColumn.Resolved, "Resolved");
                    builder.AddMarkupContent(39, "\r\n                    ");
                    AddHeader(40, IntegrityColumn.Unresolved, "Unresolved");
                    builder.AddMarkupContent(46, "\r\n                    ");
                    AddHeader(47, IntegrityColumn.Status, "Status");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\r\n            ");

                    builder.OpenElement(54, "tbody");
                    // Rows are built from the sorted view, not from the report's list directly.
                    foreach (var chat in SortedChats(chats))
                    {
                        // The same tuple supplies the row's class and its status text. The Status
                        // sort uses that text too, so the column order matches what is shown.
                        var (statusClass, statusText) = DeviceStatePresentation.Integrity(chat.IntegrityStatus);

                        builder.OpenElement(55, "tr");
                        builder.AddAttribute(56, "class", "device-integrity-row " + statusClass);

                        builder.OpenElement(57, "td");
                        builder.AddAttribute(58, "class", "device-integrity-chat");
                        builder.AddContent(59, ChatLabel(chat));
                        builder.CloseElement();
                        builder.AddMarkupContent(60, "\r\n                        ");

                        builder.OpenElement(61, "td");
                        builder.AddContent(62, chat.IosSourceCount);
                        builder.CloseElement();
                        builder.AddMarkupContent(63, "\r\n                        ");

                        builder.OpenElement(64, "td");
                        builder.AddContent(65, chat.ExtractedCount);
                        builder.CloseElement();
                        builder.AddMarkupContent(66, "\r\n                        ");

                        builder.OpenElement(67, "td");
                        builder.AddContent(68, chat.ResolvedCount);
                        builder.CloseElement();
                        builder.AddMarkupContent(69, "\r\n                        ");

                        builder.OpenElement(70, "td");
                        builder.AddContent(71, chat.UnresolvedCount);
                        builder.CloseElement();
                        builder.AddMarkupContent(72, "\r\n                        ");

                        builder.OpenElement(73, "td");
                        builder.AddAttribute(74, "class", "device-integrity-status");
                        builder.AddContent(75, statusText);
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// A parameter set fetches only when the disclosure is already open and the UDID has
        /// changed. A new device shown while open is loaded at once, while a closed disclosure
        /// waits until it is opened.
        /// </summary>
        protected override Task OnParametersSetAsync() => LoadIfNeededAsync();

        private async Task OnToggled()
        {
            // Flipping before loading matters, because LoadIfNeededAsync returns at once unless
            // _open is true. So opening fetches and closing does nothing. The framework renders
            // after the await yields, which shows the loading note, and again when the fetch
            // completes.
            _open = !_open;
            await LoadIfNeededAsync();
        }

        private async Task LoadIfNeededAsync()
        {
            // The comparison is ordinal, so UDIDs that differ only in case count as different
            // devices and trigger a fetch.
            if (!_open || string.Equals(_loadedUdid, DeviceUdid, System.StringComparison.Ordinal))
            {
                return;
            }

            _loading = true;
            try
            {
                _report = await Client!.GetIntegrityReportAsync(DeviceUdid, CancellationToken.None);
                _loadedUdid = DeviceUdid;
            }
            finally
            {
                // Cleared in the finally even when the client throws. The exception then
                // propagates out of the toggle or the parameter set.
                _loading = false;
            }
        }

        /// <summary>
        /// A null or empty display name falls back to the chat id.
        /// </summary>
        private static string ChatLabel(ChatIntegrity chat) =>
            string.IsNullOrEmpty(chat.DisplayName) ? chat.ChatId : chat.DisplayName!;

        /// <summary>Toggle-semantics column sort.</summary>
        private void SortBy(IntegrityColumn column)
        {
            // Clicking the active column reverses its direction, and any other column becomes
            // active in ascending order. For example, clicking Source, Source, then Extracted
            // gives Source ascending, Source descending, then Extracted ascending. Nothing here
            // sets _sortColumn back to null, so once a column is picked the server order is not
            // shown again.
            if (_sortColumn == column)
            {
                _sortDescending = !_sortDescending;
            }
            else
            {
                _sortColumn = column;
                _sortDescending = false;
            }
        }

        /// <summary>
        /// Applies the active column sort to the report's chats; the server's
        /// order when no column is active. Pure over the fetched list.
        /// </summary>
        private IEnumerable<ChatIntegrity> SortedChats(IReadOnlyList<ChatIntegrity> chats)
        {
            if (_sortColumn is not { } column)
            {
                return chats;
            }

            // Chat, and any column value not listed, sorts by the shown label with ordinal
            // comparison. Under that comparison "Zoe" sorts before "alice", because uppercase
            // letters come first.
            IOrderedEnumerable<ChatIntegrity> ordered = column switch
            {
                IntegrityColumn.Source => Order(chats, c => c.IosSourceCount),
                IntegrityColumn.Extracted => Order(chats, c => c.ExtractedCount),
                IntegrityColumn.Resolved => Order(chats, c => c.ResolvedCount),
                IntegrityColumn.Unresolved => Order(chats, c => c.UnresolvedCount),
                IntegrityColumn.Status => Order(chats, c => DeviceStatePresentation.Integrity(c.IntegrityStatus).Item2, System.StringComparer.Ordinal),
                _ => Order(chats, ChatLabel, System.StringComparer.Ordinal),
            };
            // The chat-id tie-breaker is always ascending, even when the primary key is
            // descending. Two chats with 10 source messages each and ids "a" and "b" list "a"
            // first in both directions.
            return ordered.ThenBy(c => c.ChatId, System.StringComparer.Ordinal);
        }

        /// <summary>
        /// When no comparer is given, OrderBy uses the key type's default comparer, which orders
        /// the integer counts numerically. _sortDescending is read when this is called, so the
        /// direction comes from the latest SortBy.
        /// </summary>
        private IOrderedEnumerable<ChatIntegrity> Order<TKey>(IReadOnlyList<ChatIntegrity> chats, System.Func<ChatIntegrity, TKey> key, System.Collections.Generic.IComparer<TKey>? comparer = null) =>
            _sortDescending ? chats.OrderByDescending(key, comparer) : chats.OrderBy(key, comparer);
    }
}
