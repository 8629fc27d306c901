using WeltaVio.App.Client.Components.Controls;
using WeltaVio.App.Client.Components.Entitlement;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// The conversation picker column (inside the device section). Shows the
/// device's name as a header, then a list of chats —
/// name, last-message preview, and a colour-coded iMessage/SMS badge (2.6).
/// Clicking a row raises <see cref="ChatSelected"/>. Rendering is driven by
/// the chats list in state; when the list is empty a designed empty state is
/// shown.
/// </summary>
public class ChatList : ComponentBase, IDisposable
{
    /// <summary>Number of placeholder rows shown while chats are loading (skeleton state).</summary>
    private const int SkeletonRowCount = 5;

    /// <summary>
    /// Passed to PaneToggleVisibility, which resolves the settings it needs from it.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;

    [Parameter] public IReadOnlyList<ChatDto> Chats { get; set; } = Array.Empty<ChatDto>();
    [Parameter] public string? SelectedChatId { get; set; }
    [Parameter] public EventCallback<ChatDto> ChatSelected { get; set; }

    /// <summary>
    /// Distinct device friendly names present in this snapshot — ≥2 surfaces
    /// the header filter control (2.6).
    /// </summary>
    [Parameter] public IReadOnlyList<string> DeviceOptions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Optional reference time for relative labels. Null means the local clock at render time.
    /// </summary>
    [Parameter] public DateTime? Now { get; set; }

    /// <summary>True while a fetch is in flight — renders a shimmer skeleton (2.6).</summary>
    [Parameter] public bool IsLoading { get; set; }

    /// <summary>Debounce window for the search input (ms) (2.6).</summary>
    [Parameter] public int SearchDebounceMs { get; set; } = 300;

    /// <summary>Active device's friendly name shown in the column header.</summary>
    [Parameter] public string? DeviceName { get; set; }

    // --- Batch-select mode ---

    /// <summary>True when the user has entered batch-select mode. Renders a sticky banner above the toolbar with "Export Selected" and "Select all" controls.</summary>
    [Parameter] public bool BatchMode { get; set; }

    /// <summary>Number of chats currently selected for batch export — drives the banner's "Export Selected (n)" label.</summary>
    [Parameter] public int BatchSelectedCount { get; set; }

    /// <summary>Raised when the user taps "Export Selected" in the sticky banner.</summary>
    [Parameter] public EventCallback BatchExportRequested { get; set; }

    /// <summary>Raised when the user cancels batch mode (Cancel control in banner).</summary>
    [Parameter] public EventCallback BatchCancelled { get; set; }

    /// <summary>Raised when the user toggles the "Select all" checkbox in the sticky banner.</summary>
    [Parameter] public EventCallback<bool> BatchSelectAllChanged { get; set; }

    /// <summary>
    /// Current query-level inputs (sort / unknown inclusion / showDeleted / search)
    /// the host should push into its <see cref="ChatListViewState"/>, so changing
    /// them re-runs the query. Emitted on init when Show-Deleted is persisted on,
    /// and whenever the user changes one of these inputs.
    /// </summary>
    [Parameter] public EventCallback<ChatListQueryState> QueryStateChanged { get; set; }

    private const string AllDevicesKey = "__all__";

    /// <summary>
    /// Segments for the Recent/A–Z segmented control — the design's
    /// sort affordance.
    /// </summary>
    private static readonly IReadOnlyList<SegmentedControl<ChatSortOrder>.Segment> SortSegments =
        new SegmentedControl<ChatSortOrder>.Segment[]
        {
            new(ChatSortOrder.Recent, "Recent"),
            new(ChatSortOrder.Alphabetical, "A–Z"),
        };

    /// <summary>Person + "?" glyph — the design's "include unknown contacts" control.</summary>
    private static readonly RenderFragment UnknownFilterGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-filter-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<circle cx=\"9\" cy=\"8\" r=\"3.5\"></circle>" +
            "<path d=\"M3.5 20a5.5 5.5 0 0 1 8.5-4.6\"></path>" +
            "<path d=\"M16.5 12.5a2 2 0 1 1 2.6 1.9c-.7.3-1.1.8-1.1 1.6\"></path>" +
            "<path d=\"M18 19v.01\"></path>" +
            "</svg>");

    /// <summary>Trash glyph — the design's "show deleted messages" control.</summary>
    private static readonly RenderFragment TrashGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-filter-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<path d=\"M4 7h16M10 7V4h4v3M6 7l1 13h10l1-13M10 11v6M14 11v6\"></path>" +
            "</svg>");

    /// <summary>Magnifier-over-lines glyph — the design's search-scope control (names vs names+content).</summary>
    private static readonly RenderFragment SearchScopeGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-filter-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<circle cx=\"11\" cy=\"11\" r=\"7\"></circle>" +
            "<path d=\"M21 21l-4.3-4.3M8 11h6M8 8h6M8 14h4\"></path>" +
            "</svg>");

    /// <summary>Phone glyph — the empty-state mark for "no data received from this device yet".</summary>
    private static readonly RenderFragment MobileGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-empty-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<rect x=\"6\" y=\"2\" width=\"12\" height=\"20\" rx=\"2.5\"></rect>" +
            "<path d=\"M10 18h4\"></path>" +
            "</svg>");

    /// <summary>Magnifier glyph — the empty-state mark for a search/filter that matched nothing.</summary>
    private static readonly RenderFragment SearchGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-empty-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<circle cx=\"11\" cy=\"11\" r=\"7\"></circle>" +
            "<path d=\"M21 21l-4.3-4.3\"></path>" +
            "</svg>");

    /// <summary>Person + "?" glyph for the "no known contacts, unknown filter off" empty state.</summary>
    private static readonly RenderFragment PersonQuestionGlyph = builder =>
        builder.AddMarkupContent(0,
            "<svg class=\"chat-empty-glyph-svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" " +
            "stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">" +
            "<circle cx=\"10\" cy=\"8\" r=\"3.5\"></circle>" +
            "<path d=\"M4 20a6 6 0 0 1 9-5.2\"></path>" +
            "<path d=\"M17 13a1.8 1.8 0 1 1 2.4 1.7c-.6.3-1 .8-1 1.5\"></path>" +
            "<path d=\"M18.4 19.5v.01\"></path>" +
            "</svg>");

    /// <summary>
    /// Local state. Search text, sort order, unknown inclusion and search scope
    /// are published to the host through <see cref="QueryStateChanged"/>.
    /// </summary>
    private string _searchText = string.Empty;
    /// <summary>
    /// Null until the first publish, so the first NotifyQueryStateChangedAsync call always reaches
    /// the host.
    /// </summary>
    private ChatListQueryState? _publishedQueryState;
    private bool _includeUnknown = true;
    private string _deviceFilter = AllDevicesKey;
    private PaneToggleVisibility? _paneToggles;
    private ChatSortOrder _sortOrder = ChatSortOrder.Recent;
    private CancellationTokenSource? _searchDebounceCts;
    private bool _searchNamesAndContent;

    /// <summary>Local batch-select-all state — drives the "Select all" checkbox in the banner's checked state.</summary>
    private bool _batchSelectAll;

    /// <summary>True when the Unknown Contacts toggle-control should be rendered (Panes.ShowUnknown toggle).</summary>
    private bool ShowUnknownFilter => _paneToggles?.ShowUnknown ?? true;

    /// <summary>True when the Deleted Messages toggle-control should be rendered (Panes.ShowDeleted toggle).</summary>
    private bool ShowDeletedFilter => _paneToggles?.ShowDeleted ?? true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-list");
        builder.AddAttribute(2, "data-testid", "chat-list");

        // Column header: device name, plus the device filter when there are several devices.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "chat-list-header");
        builder.AddAttribute(5, "data-testid", "chat-list-header");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "chat-list-header-title");
        builder.AddAttribute(8, "data-testid", "chat-list-header-title");
        // Whitespace-only names fall back to the plain "CHATS" title.
        if (string.IsNullOrWhiteSpace(DeviceName))
            builder.AddContent(9, "CHATS");
        else
            builder.AddContent(10, DeviceName + " CHATS");
        builder.CloseElement();
        // The device filter appears only with two or more devices. One device leaves the header as
        // just the title.
        if (DeviceOptions.Count >= 2)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "chat-list-device-filter");
            builder.AddAttribute(13, "data-testid", "chat-device-filter");
            builder.OpenComponent<StyledDropdown<string>>(14);
            builder.AddComponentParameter(15, "Options", DeviceDropdownOptionList);
            builder.AddComponentParameter(16, "Value", _deviceFilter);
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDeviceFilterChanged));
            builder.AddComponentParameter(18, "AriaLabel", "Filter chats by device");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Sticky batch-select banner.
        if (BatchMode)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "chat-batch-banner");
            builder.AddAttribute(21, "data-testid", "chat-batch-banner");
            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "class", "chat-batch-select-all");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "checkbox");
            builder.AddAttribute(26, "checked", _batchSelectAll);
            builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnBatchSelectAllChanged));
            builder.CloseElement();
            builder.AddMarkupContent(28, " ");
            builder.AddMarkupContent(29, "<span>Select All</span>");
            builder.CloseElement();
            // The export button renders only when the host wired BatchExportRequested. Cancel and
            // Select All always render in batch mode.
            if (BatchExportRequested.HasDelegate)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "chat-batch-export");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBatchExport));
                builder.AddMarkupContent(34, " Export Selected (");
                builder.AddContent(35, BatchSelectedCount);
                builder.AddMarkupContent(36, ") ");
                builder.CloseElement();
            }
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "class", "chat-batch-cancel");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBatchCancel));
            builder.AddContent(41, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Toolbar: search box, sort control and filter toggles.
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "chat-list-toolbar");
        builder.AddAttribute(44, "data-testid", "chat-list-toolbar");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "chat-list-search");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "class", "chat-search-input");
        builder.AddAttribute(49, "type", "search");
        builder.AddAttribute(50, "placeholder", "Search conversations");
        builder.AddAttribute(51, "aria-label", "Search conversations");
        builder.AddAttribute(52, "data-testid", "chat-search-input");
        builder.AddAttribute(53, "value", _searchText);
        builder.AddAttribute(54, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, " ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "chat-list-controls");
        builder.OpenComponent<SegmentedControl<ChatSortOrder>>(58);
        builder.AddComponentParameter(59, "Segments", SortSegments);
        builder.AddComponentParameter(60, "Value", _sortOrder);
        builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<ChatSortOrder>(this, OnSortChanged));
        builder.AddComponentParameter(62, "AriaLabel", "Sort conversations");
        builder.CloseComponent();
        builder.AddMarkupContent(63, " ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "chat-list-filters");
        builder.AddAttribute(66, "data-testid", "chat-sort-toggle");
        if (ShowUnknownFilter)
        {
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            // The toggle's on/off look comes from "is-on", while aria-checked carries the same
            // state for assistive tech.
            builder.AddAttribute(69, "class", "btn btn-toggle chat-filter-toggle " + (_includeUnknown ? "is-on" : null));
            builder.AddAttribute(70, "data-testid", "chat-filter-unknown");
            builder.AddAttribute(71, "role", "switch");
            builder.AddAttribute(72, "aria-checked", _includeUnknown ? "true" : "false");
            builder.AddAttribute(73, "aria-label", "Include unknown contacts");
            builder.AddAttribute(74, "title", _includeUnknown ? "Hide unknown contacts" : "Include unknown contacts");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleIncludeUnknown));
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "chat-filter-glyph");
            builder.AddAttribute(78, "aria-hidden", "true");
            builder.AddContent(79, UnknownFilterGlyph);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (ShowDeletedFilter)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "btn btn-toggle chat-filter-toggle " + (ShowDeletedMessages ? "is-on" : null));
            builder.AddAttribute(83, "data-testid", "chat-filter-deleted");
            builder.AddAttribute(84, "role", "switch");
            builder.AddAttribute(85, "aria-checked", ShowDeletedMessages ? "true" : "false");
            builder.AddAttribute(86, "aria-label", "Show deleted messages");
            builder.AddAttribute(87, "title", ShowDeletedMessages ? "Hide deleted messages" : "Show deleted messages");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowDeleted));
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "chat-filter-glyph");
            builder.AddAttribute(91, "aria-hidden", "true");
            builder.AddContent(92, TrashGlyph);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "type", "button");
        // The scope button is always rendered, unlike the unknown and deleted toggles, which
        // follow the pane settings.
        builder.AddAttribute(95, "class", "btn btn-toggle chat-filter-toggle " + (_searchNamesAndContent ? "is-on" : null));
        builder.AddAttribute(96, "data-testid", "chat-filter-scope");
        builder.AddAttribute(97, "role", "switch");
        builder.AddAttribute(98, "aria-checked", _searchNamesAndContent ? "true" : "false");
        builder.AddAttribute(99, "aria-label", "Search scope: names and content");
        builder.AddAttribute(100, "title", _searchNamesAndContent ? "Searching names and message content" : "Searching names only");
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSearchScope));
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "chat-filter-glyph");
        builder.AddAttribute(104, "aria-hidden", "true");
        builder.AddContent(105, SearchScopeGlyph);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Body: skeleton, one of the empty states, or the chat rows.
        if (IsLoading)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "chat-list-skeleton");
            builder.AddAttribute(108, "data-testid", "chat-list-skeleton");
            for (var row = 0; row < SkeletonRowCount; row++)
            {
                // The same sequence number inside the loop is acceptable here because every
                // skeleton row is identical static markup.
                builder.AddMarkupContent(109,
                    "<div class=\"chat-row chat-row-skeleton\"><span class=\"chat-avatar chat-avatar-skeleton\"></span> " +
                    "<div class=\"chat-row-body\"><span class=\"skeleton-line skeleton-line-name\"></span> " +
                    "<span class=\"skeleton-line skeleton-line-preview\"></span></div></div>");
            }
            builder.CloseElement();
        }
        else if (Chats.Count == 0 && !HasSearchTerm)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "chat-list-empty chat-list-empty-rich");
            builder.AddAttribute(112, "data-testid", "chat-list-empty-no-data");
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "chat-empty-glyph");
            builder.AddAttribute(115, "aria-hidden", "true");
            builder.AddContent(116, MobileGlyph);
            builder.CloseElement();
            builder.AddMarkupContent(117, " ");
            builder.AddMarkupContent(118, "<p class=\"chat-empty-title\">No conversations yet</p> ");
            builder.AddMarkupContent(119, "<p class=\"chat-empty-copy\">Connect your iPhone or iPad and unlock it to copy and browse your messages here.</p>");
            builder.CloseElement();
        }
        else if (VisibleChats.Count == 0 && HasSearchTerm)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "chat-list-empty chat-list-empty-rich");
            builder.AddAttribute(122, "data-testid", "chat-list-no-results");
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "chat-empty-glyph");
            builder.AddAttribute(125, "aria-hidden", "true");
            builder.AddContent(126, SearchGlyph);
            builder.CloseElement();
            builder.AddMarkupContent(127, " ");
            builder.AddMarkupContent(128, "<p class=\"chat-empty-title\">No matches</p> ");
            builder.OpenElement(129, "p");
            builder.AddAttribute(130, "class", "chat-empty-copy");
            builder.AddMarkupContent(131, "No conversations match “");
            builder.AddContent(132, _searchText);
            builder.AddMarkupContent(133, "”.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (VisibleChats.Count == 0 && !_includeUnknown)
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "chat-list-empty chat-list-empty-rich");
            builder.AddAttribute(136, "data-testid", "chat-list-empty-no-known");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "chat-empty-glyph");
            builder.AddAttribute(139, "aria-hidden", "true");
            builder.AddContent(140, PersonQuestionGlyph);
            builder.CloseElement();
            builder.AddMarkupContent(141, " ");
            builder.AddMarkupContent(142, "<p class=\"chat-empty-title\">No chats with known contacts</p>");
            // The empty-state hint points either to the toolbar toggle or to Settings, depending
            // on whether that toggle is currently rendered.
            if (ShowUnknownFilter)
                builder.AddMarkupContent(143, "<p class=\"chat-empty-copy\">Turn on “Include unknown” above to show conversations with numbers that aren’t in your contacts.</p>");
            else
                builder.AddMarkupContent(144, "<p class=\"chat-empty-copy\">Turn on “Show Unknown toggle” in Settings → Panes to show conversations with numbers that aren’t in your contacts.</p>");
            builder.CloseElement();
        }
        else if (VisibleChats.Count == 0)
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "chat-list-empty chat-list-empty-rich");
            builder.AddAttribute(147, "data-testid", "chat-list-empty");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "chat-empty-glyph");
            builder.AddAttribute(150, "aria-hidden", "true");
            builder.AddContent(151, SearchGlyph);
            builder.CloseElement();
            builder.AddMarkupContent(152, " ");
            builder.AddMarkupContent(153, "<p class=\"chat-empty-title\">No conversations</p> ");
            builder.AddMarkupContent(154, "<p class=\"chat-empty-copy\">No conversations match the current filters.</p>");
            builder.CloseElement();
        }
        else
        {
            foreach (var chat in VisibleChats)
            {
                builder.OpenElement(155, "button");
                builder.AddAttribute(156, "type", "button");
                // A null operand in string concatenation becomes empty, so unselected rows get
                // "chat-row  " plus the colour class.
                builder.AddAttribute(157, "class", "chat-row " + (IsSelected(chat) ? "chat-row-selected" : null) + " " + ColorClass(chat));
                builder.AddAttribute(158, "data-testid", "chat-row");
                builder.AddAttribute(159, "aria-selected", IsSelected(chat) ? "true" : "false");
                // foreach gives each iteration its own chat variable, so every row's lambda
                // selects its own chat.
                builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnChatSelected(chat)));
                builder.OpenComponent<ChatAvatar>(161);
                builder.AddComponentParameter(162, "Chat", chat);
                builder.CloseComponent();
                builder.AddMarkupContent(163, " ");
                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "chat-row-body");

                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "chat-row-main");
                builder.OpenElement(168, "span");
                builder.AddAttribute(169, "class", "chat-row-name");
                builder.AddContent(170, chat.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(171, " ");
                builder.OpenElement(172, "span");
                builder.AddAttribute(173, "class", "chat-row-time");
                builder.AddContent(174, RelativeTime(chat));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(175, " ");
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "chat-row-sub");
                builder.OpenElement(178, "span");
                builder.AddAttribute(179, "class", "chat-row-preview");
                builder.AddContent(180, Preview(chat));
                builder.CloseElement();
                builder.AddMarkupContent(181, " ");
                builder.OpenElement(182, "span");
                builder.AddAttribute(183, "class", "chat-row-badges");
                if (ShowProtocolBadge(chat))
                {
                    builder.OpenElement(184, "span");
                    builder.AddAttribute(185, "class", "chat-row-protocol " + ProtocolClass(chat));
                    builder.AddAttribute(186, "data-testid", "chat-row-protocol");
                    builder.AddAttribute(187, "title", ProtocolTitle(chat));
                    builder.CloseElement();
                }
                if (ShowIntegrityBadge(chat))
                {
                    builder.OpenElement(188, "span");
                    builder.AddAttribute(189, "class", "chat-row-integrity " + IntegrityClass(chat));
                    builder.AddAttribute(190, "data-testid", "chat-row-integrity");
                    builder.AddAttribute(191, "title", IntegrityTooltip(chat));
                    builder.AddContent(192, IntegrityGlyph(chat));
                    builder.CloseElement();
                }
                if (ShowUnreadBadge(chat))
                {
                    builder.OpenElement(193, "span");
                    builder.AddAttribute(194, "class", "chat-row-unread");
                    builder.AddAttribute(195, "data-testid", "chat-row-unread");
                    builder.AddContent(196, UnreadBadgeText(chat));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Disclosure for older conversations beyond the list.
        if (ShowDormantDisclosure)
        {
            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "chat-list-dormant");
            builder.AddAttribute(199, "data-testid", "chat-list-dormant-disclosure");
            builder.OpenElement(200, "p");
            builder.AddAttribute(201, "class", "chat-list-dormant-title");
            builder.AddContent(202, DormantHeadline);
            builder.CloseElement();
            builder.AddMarkupContent(203, " ");
            builder.OpenComponent<SubscriptionLink>(204);
            builder.AddComponentParameter(205, "CssClass", "chat-list-dormant-link");
            builder.AddAttribute(206, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(207, "Open them")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Sync chat-list pane content toggles with persisted settings.
        _paneToggles = new PaneToggleVisibility(
            ServiceProvider,
            () => InvokeAsync(StateHasChanged));
        // Must complete before the toggle-driven properties are read here. Until _paneToggles
        // exists, the filter toggles default to visible and deleted messages to hidden.
        await _paneToggles.StartAsync();
        // Runs after StartAsync so ShowDeletedMessages reflects the persisted setting. A persisted
        // off-state matches the host's default and sends nothing.
        if (ShowDeletedMessages) await NotifyQueryStateChangedAsync();   // seed the host from a persisted on-state
    }

    public void Dispose()
    {
        // Releases the pane-toggle subscription, whose callback would otherwise call
        // StateHasChanged on a disposed component.
        _paneToggles?.Dispose();
        // Cancels a pending debounce so a disposed component does not publish a search after it is
        // gone.
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
    }

    /// <summary>Whether deleted messages are displayed across all chats (Panes.ShowDeletedMessages).</summary>
    private bool ShowDeletedMessages => _paneToggles?.ShowDeletedMessages ?? false;

    /// <summary>
    /// Options for the column-header filter dropdown — "All devices" plus one
    /// entry per distinct device friendly name. Built on demand (only ≥2 devices
    /// render the filter, so the common 1-device case allocates nothing extra).
    /// </summary>
    private IReadOnlyList<StyledDropdown<string>.Option> DeviceDropdownOptionList
    {
        get
        {
            // "All devices" always comes first, keyed by AllDevicesKey. Each device name serves as
            // key, value and label.
            var options = new List<StyledDropdown<string>.Option>
            {
                new(AllDevicesKey, AllDevicesKey, "All devices")
            };
            foreach (var name in DeviceOptions)
                options.Add(new StyledDropdown<string>.Option(name, name, name));
            return options;
        }
    }

    /// <summary>
    /// How many older conversations lie beyond the list — 0 when none. Drives
    /// the disclosure below the rows.
    /// </summary>
    [Parameter] public int DormantCount { get; set; }

    /// <summary>
    /// When the WHOLE chat history begins. Lets the disclosure say how far back the older
    /// conversations go (e.g. “60 older conversations — going back to July 2025”).
    /// Null when the set carries no date.
    /// </summary>
    [Parameter] public DateTime? EarliestDormantDate { get; set; }

    /// <summary>True when there is at least one older conversation to disclose — drives <see cref="SubscriptionLink"/> visibility.</summary>
    private bool ShowDormantDisclosure => DormantCount > 0 && !IsLoading;

    /// <summary>
    /// The muted line above the subscription tease: how many older conversations
    /// there are (singular-aware) and how far back the full history reaches.
    /// </summary>
    private string DormantHeadline
    {
        get
        {
            var noun = DormantCount == 1 ? "conversation" : "conversations";
            // N0 groups digits with the current culture and drops decimals, so 1234 gives "1,234
            // older conversations" in an English culture. A count of 1 gives the singular noun.
            var headline = $"{DormantCount:N0} older {noun}";
            var earliest = EarliestDormantDate;
            return earliest is null
                ? headline
                : headline + " — going back to " + earliest.Value.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>True when the user has typed something in the search box (drives "no results for X" vs "no data").</summary>
    private bool HasSearchTerm => !string.IsNullOrWhiteSpace(_searchText);

    /// <summary>
    /// The chats actually rendered: the Known/“Include unknown” display filter then
    /// <see cref="ChatListSort"/>. The search text and Show-Deleted are host-side
    /// queries (already applied to <c>Chats</c>), not re-applied here.
    /// </summary>
    private IReadOnlyList<ChatDto> VisibleChats =>
        ChatListSort.Order(
            ChatListFilter.Apply(Chats, new ChatListFilterState(_includeUnknown)),
            _sortOrder);

    /// <summary>Applies the chosen sort order. Raises <see cref="QueryStateChanged"/> since sort is a host query input.</summary>
    private Task OnSortChanged(ChatSortOrder order)
    {
        _sortOrder = order;
        // Sort is both a local ordering in VisibleChats and a host query input, so both places see
        // the same order.
        return NotifyQueryStateChangedAsync();
    }

    /// <summary>
    /// Tracks the search input with a debounce — each keystroke
    /// cancels the in-flight timer and restarts it; only when
    /// <see cref="SearchDebounceMs"/> elapses without another keystroke does
    /// the host re-query. Smooths typing on long lists.
    /// </summary>
    private async Task OnSearchInput(ChangeEventArgs e)
    {
        _searchText = e.Value?.ToString() ?? string.Empty;

        // Cancelling the previous timer is what makes the debounce work. Every keystroke restarts
        // the wait, so only the last one within SearchDebounceMs reaches the host.
        _searchDebounceCts?.Cancel();
        // The older invocation still holds its own local cts reference. Disposing it here is fine
        // because that invocation only reads its token's state after being cancelled.
        _searchDebounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        // Each invocation keeps its own cts in a local. The shared field only identifies the
        // newest one, so a resumed older call tests its own token, not the newest.
        _searchDebounceCts = cts;

        try
        {
            // Task.Delay throws TaskCanceledException when its token is cancelled. This is how a
            // superseded keystroke leaves quietly, without publishing anything.
            await Task.Delay(SearchDebounceMs, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Cancellation can land after the delay has already finished. This check stops a
        // superseded keystroke from publishing a stale search once its await resumes.
        if (cts.IsCancellationRequested) return;
        await NotifyQueryStateChangedAsync();
    }

    /// <summary>Toggles whether unknown contacts appear, and publishes the updated query state.</summary>
    private Task ToggleIncludeUnknown()
    {
        _includeUnknown = !_includeUnknown;
        // The unknown filter is applied locally in VisibleChats and is also published as
        // ShowUnresolvedOnly, the inverse of this flag.
        return NotifyQueryStateChangedAsync();
    }

    /// <summary>
    /// Toggles the persisted show-deleted-messages setting — shared across all
    /// chats — and publishes the updated query state.
    /// </summary>
    private async Task ToggleShowDeleted()
    {
        // When the toggles have not been created yet, the setting is left unchanged. The notify
        // still runs, but dedupe means nothing is sent unless the state differs.
        if (_paneToggles is { } pt)
            await pt.SetShowDeletedMessagesAsync(!ShowDeletedMessages);
        await NotifyQueryStateChangedAsync();
    }

    private Task NotifyQueryStateChangedAsync()
    {
        var next = CurrentQueryState;
        // The new state is compared with the last published one. Publishing is skipped when they
        // are equal, so the host does not re-run an identical query. For example, typing "bob"
        // then "bob " trims to the same text and publishes once.
        if (_publishedQueryState == next) return Task.CompletedTask;
        _publishedQueryState = next;
        return QueryStateChanged.InvokeAsync(next);
    }

    /// <summary>
    /// Current query fingerprint. Trims the search text here so every caller
    /// sees the normalized value.
    /// </summary>
    private ChatListQueryState CurrentQueryState =>
        new(
            _sortOrder == ChatSortOrder.Alphabetical ? ConversationSortOrder.Alphabetical : ConversationSortOrder.Recent,
            HideUnknown: !_includeUnknown,
            ShowDeleted: ShowDeletedMessages,
            SearchText: string.IsNullOrWhiteSpace(_searchText) ? null : _searchText.Trim(),
            SearchScope: _searchNamesAndContent && !string.IsNullOrWhiteSpace(_searchText)
                ? SearchScope.NamesAndContent
                : SearchScope.NamesOnly);

    /// <summary>
    /// Toggles whether search matches message content as well as names.
    /// A no-op search-wise until there's text to match against.
    /// </summary>
    private Task ToggleSearchScope()
    {
        _searchNamesAndContent = !_searchNamesAndContent;
        return NotifyQueryStateChangedAsync();
    }

    /// <summary>Updates the device filter off the header control.</summary>
    private void OnDeviceFilterChanged(string key) => _deviceFilter = key;

    // --- Batch-select mode ---

    /// <summary>Forwards the sticky banner's "Export Selected" tap to the host component.</summary>
    private Task OnBatchExport() => BatchExportRequested.InvokeAsync();

    /// <summary>Forwards the sticky banner's "Cancel" tap to the host component.</summary>
    private Task OnBatchCancel() => BatchCancelled.InvokeAsync();

    /// <summary>Tracks and forwards the banner's "Select all" checkbox change.</summary>
    private Task OnBatchSelectAllChanged(ChangeEventArgs e)
    {
        // Anything other than a boxed true, including null, counts as unchecked.
        _batchSelectAll = e.Value is bool b && b;
        return BatchSelectAllChanged.InvokeAsync(_batchSelectAll);
    }

    /// <summary>
    /// A null SelectedChatId never matches a row. IDs are compared ordinally, so case differences
    /// mean different chats.
    /// </summary>
    private bool IsSelected(ChatDto chat) =>
        SelectedChatId is not null &&
        string.Equals(SelectedChatId, chat.ChatId, StringComparison.Ordinal);

    /// <summary>The colour class applied to a chat row — tints the row by the chat's service.</summary>
    private string ColorClass(ChatDto chat) => chat.IsIMessage == true ? "chat-imessage" : "chat-sms";

    /// <summary>The list's relative-time label for the chat's last message.</summary>
    private string RelativeTime(ChatDto chat) => DisplayTime.Relative(chat.LastMessageDate, Now ?? DateTime.Now);

    /// <summary>
    /// Preview line: last message text, sanitized for chat-list display.
    /// </summary>
    private static string Preview(ChatDto chat)
    {
        // The raw last-message text is never shown directly. Every preview goes through the
        // labeler.
        var sanitized = AttachmentPreviewLabeler.SanitizePreview(chat.LastMessage);
        return sanitized;
    }

    private Task OnChatSelected(ChatDto chat) => ChatSelected.InvokeAsync(chat);

    /// <summary>The unread badge renders only when the chat has unread messages — row background stays neutral; the count carries the signal.</summary>
    private static bool ShowUnreadBadge(ChatDto chat) => chat.UnreadCount > 0;

    /// <summary>"99+" past 99 unread, otherwise the raw count string.</summary>
    private static string UnreadBadgeText(ChatDto chat) => chat.UnreadCount >= 100 ? "99+" : chat.UnreadCount.ToString();

    /// <summary>
    /// The colored iMessage/SMS glyph shows for 1:1 chats only — group chats
    /// span both services, and calling the whole thread by its latest
    /// message's service would be wrong. The integrity indicator still shows
    /// for every row, groups included.
    /// </summary>
    private static bool ShowProtocolBadge(ChatDto chat) => !chat.IsGroup;

    /// <summary>Colour class for the chat-row iMessage/SMS badge (2.6).</summary>
    private static string ProtocolClass(ChatDto chat) => chat.IsIMessage == true ? "protocol-imessage" : "protocol-sms";

    /// <summary>The protocol badge's human label ("iMessage" / "SMS/MMS") — readable without colour.</summary>
    private static string ProtocolTitle(ChatDto chat) => chat.IsIMessage == true ? "iMessage" : "SMS/MMS";

    // --- Tri-state integrity indicator ---

    /// <summary>The tri-state indicator renders only when the export pipeline flagged the chat (Info/Warn/Fail) — Unknown stays clean so the indicator is attention-grabbing.</summary>
    private static bool ShowIntegrityBadge(ChatDto chat) => chat.IntegrityStatus != IntegrityStatus.Unknown;

    /// <summary>Colour class for the tri-state indicator — drives the .integrity-info / .integrity-warn / .integrity-fail palette.</summary>
    private static string IntegrityClass(ChatDto chat) => chat.IntegrityStatus switch
    {
        IntegrityStatus.Info => "integrity-info",
        IntegrityStatus.Warn => "integrity-warn",
        IntegrityStatus.Fail => "integrity-fail",
        _ => string.Empty
    };

    /// <summary>Glyph for the tri-state indicator — "i" for content-present-but-unrenderable, "!" for unresolved units, "×" for conservation-violated.</summary>
    private static string IntegrityGlyph(ChatDto chat) => chat.IntegrityStatus switch
    {
        IntegrityStatus.Info => "i",
        IntegrityStatus.Warn => "!",
        IntegrityStatus.Fail => "×",
        _ => string.Empty
    };

    /// <summary>Popover/tooltip text for the tri-state indicator — explains exactly what's wrong with the chat, so the operator can act on it.</summary>
    private static string IntegrityTooltip(ChatDto chat) => chat.IntegrityStatus switch
    {
        IntegrityStatus.Info => $"{chat.IntegrityBundleContentCount} message(s) cannot be fully displayed",
        IntegrityStatus.Warn => $"{chat.IntegrityUnresolvedCount} unresolved message(s)",
        IntegrityStatus.Fail => $"Conservation check failed: {chat.IntegrityMissingCount} missing",
        _ => string.Empty
    };
}
