using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction
{
    /// <summary>
    /// The conversation-scoped review modal: every auto-redact match in the conversation that
    /// has not been settled yet. Each row offers Apply all and Dismiss; after each settlement
    /// the modal re-fetches, so the list reflects what remains and an empty result names the
    /// state rather than leaving a blank surface. Matches are loaded and settled through the
    /// shared <see cref="IRedactionClient"/>. Renders nothing while <see cref="Open"/> is false.
    /// </summary>
    public partial class AutoRedactReview : ComponentBase
    {
        /// <summary>Redaction client for this tab's connection. Required.</summary>
        [Parameter, EditorRequired]
        public IRedactionClient Client { get; set; } = null!;

        /// <summary>
        /// The conversation these matches belong to. Required.
        /// </summary>
        [Parameter, EditorRequired]
        public string ChatId { get; set; } = string.Empty;

        /// <summary>
        /// The conversation's message history, exactly as the conversation composed it.
        /// </summary>
        [Parameter]
        public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

        /// <summary>Whether the modal is shown. Two-way bound by the host.</summary>
        [Parameter]
        public bool Open { get; set; }

        /// <summary>Two-way-binding change callback for <see cref="Open"/>.</summary>
        [Parameter]
        public EventCallback<bool> OpenChanged { get; set; }

        /// <summary>
        /// Raised after an Apply or Dismiss settles, so the host can re-fetch whatever it
        /// keys off the settlement.
        /// </summary>
        [Parameter]
        public EventCallback Settled { get; set; }

        /// <summary>Unsettled matches for this conversation.</summary>
        private IReadOnlyList<UnsettledAutoRedactMatchDto> _unsettled = Array.Empty<UnsettledAutoRedactMatchDto>();

        /// <summary>Whether the modal was open at the last parameter update — guards the reopen reload.</summary>
        private bool _loadedOpen;

        /// <summary>
        /// Open is sampled against its value at the previous parameter pass. Only a false-to-true
        /// transition loads, so ordinary re-renders while open do not re-query.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Fetch on each open, not per render: reopening after decisions elsewhere must
            // show the current list, and settlements while open re-fetch in place below.
            if (Open && !_loadedOpen)
            {
                // This completes before _loadedOpen is set, and no exception is caught. If the
                // fetch fails, the flag stays false and the next parameter pass tries again.
                await RefreshAsync();
            }

            // Recorded after every pass, including closed ones. Closing and reopening therefore
            // always fetches a fresh list.
            _loadedOpen = Open;
        }

        /// <summary>
        /// Loads the unsettled matches for this conversation's messages.
        /// </summary>
        private async Task RefreshAsync()
        {
            // Nothing here checks for an empty ChatId, so the call is made with whatever the host
            // bound.
            var matches = await Client.GetUnsettledAutoRedactMatchesAsync(ChatId, Messages);
            _unsettled = matches;
        }

        /// <summary>
        /// Applies a match's redaction, then re-fetches so a settled row leaves the list.
        /// </summary>
        private async Task ApplyAsync(UnsettledAutoRedactMatchDto match)
        {
            // The row is matched by StringId alone. Settling covers every occurrence of that
            // match, which is what "Apply all" refers to.
            await Client.ApplyAutoRedactAsync(ChatId, match.StringId);
            await AfterSettleAsync();
        }

        /// <summary>
        /// Settles a match without applying it, then re-fetches.
        /// </summary>
        private async Task DismissAsync(UnsettledAutoRedactMatchDto match)
        {
            await Client.DismissAutoRedactAsync(ChatId, match.StringId);
            await AfterSettleAsync();
        }

        /// <summary>
        /// The refresh runs before Settled is raised, so the list shown when the host reacts
        /// already omits the settled row. If the list becomes empty, the modal shows its empty
        /// message.
        /// </summary>
        private async Task AfterSettleAsync()
        {
            await RefreshAsync();
            await Settled.InvokeAsync();
        }

        /// <summary>
        /// Closes the panel: flips <see cref="Open"/> and notifies the owner so the two-way
        /// binding reads false afterwards.
        /// </summary>
        private async Task CloseAsync()
        {
            // The local value is set first so this component renders closed at once, even if the
            // host has not bound OpenChanged.
            Open = false;
            await OpenChanged.InvokeAsync(false);
        }
    }
}
