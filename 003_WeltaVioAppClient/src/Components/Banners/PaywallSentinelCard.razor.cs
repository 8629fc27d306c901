using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Entitlement;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// End-of-load sentinel card for the active conversation. Sits at the
/// oldest end of the rendered thread and shows how many older messages
/// the local archive holds that the user on the active tier can't
/// reach for this conversation. Uses the per-conversation older-message
/// tally so the language, count, and dates match what the user
/// will actually see after upgrading: "3 more messages in this
/// conversation, already on this PC, going back to Feb 2025."
///
/// Two render shapes:
///
/// - <b>Card</b> — the full sentinel: headline so the
///   user can see the value prop clearly, plus a CTA.
/// - <b>Slim</b> — collapsed line that anchors to the same spot in the
///   thread when the user clicks "Keep reading." Keeps the upgrade path one
///   click away without re-claiming the reading surface on every scroll.
///
/// Free users only. Paying users skip the whole banner — the backend
/// stops windowing their reads, so there's nothing paywalled to surface.
///
/// We compute the count once per chat id, then cache the result keyed
/// by chat id. Switching chats resets the cache so the next conversation
/// gets its own count.
/// </summary>
public class PaywallSentinelCard : ComponentBase, IDisposable
{
    private bool _slim;

    /// <summary>
    /// The chat id whose tally the current <see cref="OlderCount"/> /
    /// <see cref="OldestHiddenDate"/> belong to. Lives separately from
    /// <see cref="OlderCount"/> so a genuine 0 ("up to date") is
    /// distinguishable from "not computed yet" — the latter must compute
    /// even when the count is 0.
    /// </summary>
    private string? _talliedChatId;

    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>The chat whose locked older history this card represents.</summary>
    [Parameter, EditorRequired] public string ChatId { get; set; } = string.Empty;

    /// <summary>
    /// Whether the visible message window is currently scrolled to the
    /// oldest message.
    /// </summary>
    [Parameter] public bool IsScrolledToTop { get; set; } = true;

    // Test-only overrides. When set, the lazy per-conversation tally is
    // skipped and the card renders (when the user is Free) in the Card
    // variant.

    /// <summary>Test-only override for the older-message count.</summary>
    [Parameter] public int? OlderCountOverride { get; set; }

    /// <summary>Test-only override for the oldest hidden message date.</summary>
    [Parameter] public DateTime? OldestHiddenDateOverride { get; set; }

    /// <summary>
    /// How many messages are available in this conversation that the
    /// local Free archive has but the active tier can't reach. 0 = the
    /// local archive already shows everything the tier allows; renders
    /// nothing. The per-conversation count — sibling chats don't count
    /// toward this number even if the user has many more locked
    /// messages there.
    /// </summary>
    private int OlderCount { get; set; }

    /// <summary>
    /// Date of the oldest message the active tier can't reach for this
    /// chat. The headline shows only the month — the count carries the
    /// magnitude, the date shows the temporal scope. Null when every
    /// local message is readable.
    /// </summary>
    private DateTime? OldestHiddenDate { get; set; }

    private string? OldestHiddenMonth => OldestHiddenDate?.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamps huge window sizes: if the window spans more days than exist since DateTime.MinValue,
    /// AddDays would throw, so MinValue is used. E.g. 30 days gives now minus 30; int.MaxValue
    /// gives MinValue.
    /// </summary>
    private DateTime WindowCutoffUtc => Entitlement.MessageWindowDays >= (DateTime.UtcNow - DateTime.MinValue).TotalDays
        ? DateTime.MinValue
        : DateTime.UtcNow.AddDays(-Entitlement.MessageWindowDays);

    /// <summary>
    /// The chat-id match guards against showing the previous chat's count between a chat switch and
    /// the new tally landing.
    /// </summary>
    private bool ShouldShow =>
        // Hide for paying users — the backend isn't windowing their reads,
        // so there's nothing for the sentinel to gate. Also hide when the
        // per-conversation tally hasn't been computed yet for the active
        // chat (so we don't flash a transient state on chat switch) and
        // when the tally came back 0 (user is up to date for this chat).
        !Entitlement.FullHistoryEnabled
        && OlderCount > 0
        && string.Equals(_talliedChatId, ChatId, StringComparison.Ordinal);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!ShouldShow)
        {
            return;
        }

        var messageWord = OlderCount == 1 ? "message" : "messages";

        // The slim line returns early and uses its own sequence range, so switching shape swaps
        // whole subtrees.
        if (_slim)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "paywall-sentinel paywall-sentinel-slim");
            builder.AddAttribute(2, "data-testid", "paywall-sentinel-slim");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Expand));
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "paywall-sentinel-slim-text");
            builder.AddContent(6, OlderCount);
            builder.AddContent(7, " more ");
            builder.AddContent(8, messageWord);
            builder.AddMarkupContent(9, " in this conversation — open them");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "paywall-sentinel paywall-sentinel-card");
        builder.AddAttribute(12, "data-testid", "paywall-sentinel");
        builder.AddMarkupContent(13, "<h3 class=\"paywall-sentinel-title\">This conversation goes back further.</h3>\r\n            ");

        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "paywall-sentinel-count");
        builder.AddAttribute(16, "data-testid", "paywall-sentinel-count");
        builder.AddContent(17, OlderCount);
        builder.AddContent(18, " more ");
        builder.AddContent(19, messageWord);
        builder.AddContent(20, " in this conversation, already on this PC");
        var month = OldestHiddenMonth;
        // With no oldest date the clause is dropped entirely, giving "3 more messages in this
        // conversation, already on this PC."
        builder.AddContent(21, month != null ? ", going back to " + month : string.Empty);
        builder.AddContent(22, ".");
        builder.CloseElement();

        builder.AddMarkupContent(23, "\r\n            ");
        builder.AddMarkupContent(24, "<p class=\"paywall-sentinel-local\" data-testid=\"paywall-sentinel-local\">\r\n                Your search already reaches every message, back to the very first one. Complete opens them — read any conversation in full, redact what's private, and save a thread as a PDF.\r\n            </p>\r\n            ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "paywall-sentinel-actions");

        builder.OpenComponent<SubscriptionLink>(27);
        builder.AddComponentParameter(28, "CssClass", "paywall-sentinel-cta");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(30, OlderCount == 1 ? "Open this message" : $"Open all {OlderCount} messages");
            content.AddMarkupContent(31, " — ");
            // The price is fixed text here and in the search banner; both must change together.
            content.AddContent(32, "$4.99/mo");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(33, "\r\n                ");

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "class", "paywall-sentinel-notnow");
        builder.AddAttribute(37, "data-testid", "paywall-sentinel-notnow");
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NotNow));
        builder.AddMarkupContent(39, "\r\n                    Keep reading\r\n                ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        Entitlement.Changed += OnEntitlementChanged;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;
    }

    private void OnEntitlementChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Test override wins unconditionally — skip both the cache key
        // check and the tier short-circuit.
        if (OlderCountOverride is int overrideCount)
        {
            // Override sets the tally key to the current chat so ShouldShow passes even for chats
            // never fetched.
            OlderCount = overrideCount;
            OldestHiddenDate = OldestHiddenDateOverride;
            _talliedChatId = ChatId;
            return;
        }

        // Only compute when (a) we don't already have a tally for this
        // chat, and (b) the user might actually be paywalled. Skipping
        // the call for paying users avoids a pointless round-trip.
        if (string.Equals(_talliedChatId, ChatId, StringComparison.Ordinal))
        {
            // Same chat as the cached tally: no refetch, and _slim is kept, so "Keep reading"
            // persists until the chat changes.
            return;
        }

        // Cleared before the await so ShouldShow is false while the fetch is in flight and no old
        // count shows for the new chat.
        OlderCount = 0;
        OldestHiddenDate = null;
        _talliedChatId = null;

        // A conversation switch resets the user to the expanded sentinel —
        // collapsing on chat change feels arbitrary ("why does this one not
        // show the message count when the last one did?") and the slim line
        // is a comparable footprint to whatever the new chat's first paint
        // requires. The user's "Keep reading" only persists within a single
        // chat-focused session.
        _slim = false;

        // Capture the chat id we're tallying for so a chat switch
        // mid-await can be detected — without this guard, slow-network
        // responses from chat A would land after the user had moved to
        // chat B and overwrite B's tally.
        var requestedChatId = ChatId;

        // _talliedChatId stays null for paying users and empty ids, so each parameter set
        // re-enters this branch; that is cheap since no call is made.
        if (Entitlement.FullHistoryEnabled || string.IsNullOrEmpty(requestedChatId))
        {
            return;
        }

        var cutoff = WindowCutoffUtc;
        // Cutoff is taken once before the call so the count and the oldest date both refer to the
        // same window edge.
        var tally = await Entitlement.CountOlderMessagesAsync(requestedChatId, cutoff);

        // If the parameter changed during the await (user switched
        // chats), drop the result — the new chat will refetch on the
        // next OnParametersSetAsync and we don't want to pollute its
        // cache slot with stale data.
        if (!string.Equals(requestedChatId, ChatId, StringComparison.Ordinal))
        {
            return;
        }

        OlderCount = tally.Count;
        OldestHiddenDate = tally.OldestHiddenDate;
        _talliedChatId = requestedChatId;
    }

    // Collapse to the slim line without unmounting — the parent keeps
    // rendering this component (the user's scrolled to the top) and the
    // slim variant is the lighter-touch representation for "I'll see
    // this later."
    private void NotNow()
    {
        _slim = true;
    }

    // Tap on the slim line re-opens the full sentinel. Triggered when
    // the user has clicked "Keep reading" earlier and wants to revisit the
    // upgrade path.
    private void Expand()
    {
        _slim = false;
    }
}
