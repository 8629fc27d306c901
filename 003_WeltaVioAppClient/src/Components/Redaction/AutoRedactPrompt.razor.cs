using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Components.Banners;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction
{
    /// <summary>
    /// Wires the auto-redact feature into a conversation surface with one drop-in:
    ///
    /// <code>
    /// &lt;AutoRedactPrompt Client="@RedactionClient" ChatId="@chatId" Messages="loadedMessages"&gt;
    ///     &lt;MessageList Messages="loadedMessages" ... /&gt;
    /// &lt;/AutoRedactPrompt&gt;
    /// </code>
    ///
    /// Renders the <see cref="AutoRedactMatchedBanner"/> nudge above the child content plus the
    /// <see cref="AutoRedactReviewModal"/> it opens. The child content is rendered unchanged
    /// between the two.
    ///
    /// Once the history is there, the prompt asks the server which matches still carry no
    /// settlement record. It stays empty while there is no conversation or a fetch fails.
    /// </summary>
    public partial class AutoRedactPrompt : ComponentBase
    {
        /// <summary>Redaction client for this tab's connection. Required.</summary>
        [Parameter, EditorRequired]
        public IRedactionClient Client { get; set; } = null!;

        /// <summary>
        /// The conversation being watched. Optional: null or empty clears the matches and
        /// renders plain content.
        /// </summary>
        [Parameter]
        public string? ChatId { get; set; }

        /// <summary>
        /// The composed history the conversation is rendering; the matches are looked up
        /// against it.
        /// </summary>
        [Parameter]
        public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

        /// <summary>Content rendered between the banner and the review modal — normally a
        /// <c>MessageList</c>.</summary>
        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// Raised after an Apply or Dismiss settles a match, once the prompt has re-fetched.
        /// Lets the host re-render anything keyed off the history it passed in.
        /// </summary>
        [Parameter]
        public EventCallback OnSettled { get; set; }

        /// <summary>
        /// Raised when the banner's review link is tapped. A host that leaves this unset gets
        /// the prompt's built-in handling instead: the review modal opens over the prompt.
        /// </summary>
        [Parameter]
        public EventCallback OnReviewRequested { get; set; }

        /// <summary>Composed-history change guard for <see cref="_unsettledMatches"/>.</summary>
        private IReadOnlyList<RedactionMessageBody> _matchesMessages = Array.Empty<RedactionMessageBody>();

        /// <summary>Unsettled matches for <see cref="Messages"/>; empty hides the banner.</summary>
        private IReadOnlyList<UnsettledAutoRedactMatchDto> _unsettledMatches = Array.Empty<UnsettledAutoRedactMatchDto>();

        /// <summary>Whether the review modal is visible.</summary>
        private bool _reviewOpen;

        /// <summary>
        /// The chat whose matches are in hand — tracked alongside the history guard so a
        /// prompt reused for another conversation re-fetches.
        /// </summary>
        private string? _matchesChatId;

        /// <summary>
        /// Public so a host can force a re-fetch after changes made elsewhere. It returns without
        /// touching the current matches when there is no chat. Any failure leaves an empty list,
        /// which hides the banner instead of surfacing an error.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (string.IsNullOrEmpty(ChatId)) { return; }
            try
            {
                // The whole composed history is sent along with the chat id, because matches are
                // looked up against the messages this surface is actually rendering.
                var matches = await Client.GetUnsettledAutoRedactMatchesAsync(ChatId, Messages);
                _unsettledMatches = matches;
            }
            catch (Exception)
            {
                // An empty result hides the banner, so a failed fetch shows no nudge rather than a
                // stale count.
                _unsettledMatches = Array.Empty<UnsettledAutoRedactMatchDto>();
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            if (string.IsNullOrEmpty(ChatId))
            {
                // Resetting the guards as well as the matches makes the next non-empty chat id
                // always fetch, even when it equals the previous one.
                _matchesChatId = null;
                _matchesMessages = Array.Empty<RedactionMessageBody>();
                _unsettledMatches = Array.Empty<UnsettledAutoRedactMatchDto>();
                return;
            }

            // Re-fetch when the conversation or the composed history changes. Ordinal:
            // chat ids are case-sensitive identifier strings.
            if (!string.Equals(_matchesChatId, ChatId, StringComparison.Ordinal)
                || !ReferenceEquals(_matchesMessages, Messages))
            {
                // The guards are stored before the await. A parameter pass that arrives while the
                // fetch is pending then sees them already matching and does not start a second
                // fetch.
                _matchesChatId = ChatId;
                // The history is compared by reference, so a host must pass a new list instance to
                // trigger a re-fetch. Mutating the same list in place goes unnoticed.
                _matchesMessages = Messages;
                await RefreshAsync();
            }
        }

        private async Task OpenReview()
        {
            // When the host handles review, the built-in modal never opens; showing both would
            // stack two review surfaces.
            if (OnReviewRequested.HasDelegate)
            {
                await OnReviewRequested.InvokeAsync();
                return;
            }
            // Built-in path for hosts that do not wire OnReviewRequested.
            _reviewOpen = true;
        }

        private void CloseReview() => _reviewOpen = false;

        private Task ApplyAsync(string stringId) => SettleAsync(stringId, apply: true);

        private Task DismissAsync(string stringId) => SettleAsync(stringId, apply: false);

        /// <summary>
        /// Settles one match, re-fetches the banner snapshot and then notifies the host
        /// through OnSettled.
        /// </summary>
        private async Task SettleAsync(string stringId, bool apply)
        {
            // With no chat there is nothing to settle against, so the host is not notified either.
            if (string.IsNullOrEmpty(ChatId)) { return; }

            if (apply)
            {
                // Unlike RefreshAsync, failures from the settle calls are not caught here. They
                // propagate, and the refresh and OnSettled are skipped.
                await Client.ApplyAutoRedactAsync(ChatId, stringId);
            }
            else
            {
                await Client.DismissAutoRedactAsync(ChatId, stringId);
            }

            // The settled match should fall off the banner's snapshot. RefreshAsync swallows
            // its own network errors.
            await RefreshAsync();
            // This fires only after the refresh, so a host reacting to it sees the banner already
            // updated.
            await OnSettled.InvokeAsync();
        }
    }
}
