using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction
{
    /// <summary>
    /// The Redaction workspace, a panel docked to the left or right edge.
    /// It has a title bar, the active-view row, the rules section, and lists
    /// of redacted selections and redacted messages. It also holds the rule
    /// match navigation, the create/clone view dialog and the auto-redact
    /// review. When redaction is not enabled, the panel shows a note and an
    /// optional upgrade link instead.
    /// </summary>
    public class RedactionWorkspace : ComponentBase
    {
        /// <summary>The redaction client.</summary>
        [Parameter, EditorRequired] public IRedactionClient? Client { get; set; }

        /// <summary>The chat whose views and marks the panel works on.</summary>
        [Parameter, EditorRequired] public string ChatId { get; set; } = string.Empty;

        /// <summary>The chat's messages, used by the rules section, the rule
        /// match navigation, the review and the marks listing.</summary>
        [Parameter] public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

        /// <summary>Gate for the feature. While off, the panel shows a note
        /// and, when <see cref="UpgradeUrl"/> is set, a link to upgrade.</summary>
        [Parameter] public bool RedactionEnabled { get; set; }
        [Parameter] public string? UpgradeUrl { get; set; }

        /// <summary>Which screen edge the panel docks to (Left or Right); toggled by
        /// the title bar.</summary>
        [Parameter] public RedactionPanelPosition Position { get; set; }

        /// <summary>Fires when the user moves the panel to the other edge.</summary>
        [Parameter] public EventCallback<RedactionPanelPosition> PositionChanged { get; set; }

        /// <summary>Fires when the panel is closed from its title bar.</summary>
        [Parameter] public EventCallback OnClose { get; set; }

        /// <summary>Fires when a mark row or the rule match navigation asks to
        /// bring a message into view; carries the message id.</summary>
        [Parameter] public EventCallback<string> OnGoToMessage { get; set; }

        /// <summary>Whether the auto-redact review is open (two-way bound).</summary>
        [Parameter] public bool ReviewOpen { get; set; }
        [Parameter] public EventCallback<bool> ReviewOpenChanged { get; set; }

        /// <summary>The view the panel operates on (two-way bound). While
        /// <c>null</c>, the view is resolved from the most recently used one,
        /// or a default view is ensured.</summary>
        [Parameter] public string? ActiveViewId { get; set; }
        [Parameter] public EventCallback<string?> ActiveViewIdChanged { get; set; }

        /// <summary>The resolved entity for <see cref="ActiveViewId"/>, shown by
        /// the active-view row.</summary>
        private RedactionViewDto? _activeView;

        private CreateOrCloneView? _createOrClone;

        /// <summary>The rule whose matches the rule match navigation walks;
        /// <c>null</c> when no walk is running.</summary>
        private RedactionRuleDto? _findRule;

        /// <summary>Backs the redacted selections and redacted messages lists.
        /// See <see cref="RedactionMarkRowSource"/>.</summary>
        private RedactionMarkRowSource? _marksSource;
        private string? _viewError;
        private string? _resolvedViewId;

        /// <summary>
        /// The row source, created on first use with the <see cref="Client"/>.
        /// </summary>
        private RedactionMarkRowSource _marks => _marksSource ??= new RedactionMarkRowSource(Client!);

        public async Task RefreshMarksAsync() =>
            await _marks.RefreshAsync(ActiveViewId, Messages);

        private string? Error => _viewError ?? _marks.Error;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The Position enum name, lowercased, picks the docking CSS class, so renaming a
            // member changes the class the stylesheet must match.
            builder.AddAttribute(1, "class", "redaction-workspace redaction-panel-" + Position.ToString().ToLowerInvariant());
            builder.AddAttribute(2, "data-testid", "redaction-workspace");
            if (!RedactionEnabled)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "redaction-workspace-gated");
                builder.AddAttribute(5, "data-testid", "redaction-workspace-gated");
                builder.AddAttribute(6, "role", "note");
                builder.AddMarkupContent(7, "<p class=\"redaction-gate-message\">Redaction is a WeltaVio Complete feature.</p>");
                // The upgrade link is rendered only for a non-empty URL; a null or empty value
                // leaves just the note.
                if (!string.IsNullOrEmpty(UpgradeUrl))
                {
                    builder.OpenElement(8, "a");
                    builder.AddAttribute(9, "class", "redaction-gate-upgrade");
                    builder.AddAttribute(10, "href", UpgradeUrl);
                    // A new tab is opened, and noopener noreferrer keeps it from reaching back
                    // into this page through window.opener.
                    builder.AddAttribute(11, "target", "_blank");
                    builder.AddAttribute(12, "rel", "noopener noreferrer");
                    builder.AddContent(13, "Get WeltaVio Complete");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<RedactionPanelTitleBar>(14);
                builder.AddComponentParameter(15, "Position", Position);
                builder.AddComponentParameter(16, "PositionChanged", EventCallback.Factory.Create<RedactionPanelPosition>(this, OnPositionChanged));
                builder.AddComponentParameter(17, "OnClose", EventCallback.Factory.Create(this, OnClose));
                builder.CloseComponent();

                builder.OpenComponent<ActiveViewRow>(18);
                builder.AddComponentParameter(19, "ActiveView", _activeView);
                builder.AddComponentParameter(20, "OnIntent", EventCallback.Factory.Create<ActiveViewRow.ViewMenuIntent>(this, OnViewIntentAsync));
                builder.CloseComponent();

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "redaction-panel-sections");

                builder.OpenComponent<AutoRedactRulesSection>(23);
                builder.AddComponentParameter(24, "Client", Client);
                builder.AddComponentParameter(25, "ViewId", ActiveViewId);
                builder.AddComponentParameter(26, "Messages", Messages);
                builder.AddComponentParameter(27, "OnFindRule", EventCallback.Factory.Create<RedactionRuleDto>(this, OnFindRuleAsync));
                builder.AddComponentParameter(28, "RulesChanged", EventCallback.Factory.Create(this, RefreshMarksAsync));
                builder.CloseComponent();

                builder.OpenComponent<RedactedMarksSection>(30);
                builder.AddComponentParameter(31, "Title", "Redacted selections");
                builder.AddComponentParameter(32, "CssClass", "redaction-selections-section");
                builder.AddComponentParameter(33, "SearchPlaceholder", "Search redacted content…");
                builder.AddComponentParameter(34, "ActionLabel", "Remove redaction");
                builder.AddComponentParameter(35, "EmptyMessage", "No redactions yet. Select text in a message and choose 'Redact this' to add one.");
                builder.AddComponentParameter(36, "EmptyCssClass", "redaction-selections-empty");
                builder.AddComponentParameter(37, "Rows", _marks.Selections);
                builder.AddComponentParameter(38, "OnGoToMessage", EventCallback.Factory.Create<string>(this, OnGoToMessage));
                builder.AddComponentParameter(39, "OnRemoveMark", EventCallback.Factory.Create<string>(this, RemoveMarkAsync));
                builder.CloseComponent();

                builder.OpenComponent<RedactedMarksSection>(41);
                builder.AddComponentParameter(42, "Title", "Redacted messages");
                builder.AddComponentParameter(43, "CssClass", "redaction-messages-section");
                builder.AddComponentParameter(44, "SearchPlaceholder", "Search redacted messages…");
                builder.AddComponentParameter(45, "ActionLabel", "Show again");
                builder.AddComponentParameter(46, "EmptyMessage", "No redacted messages yet. Right-click a message and choose 'Redact this message' to redact it.");
                builder.AddComponentParameter(47, "EmptyCssClass", "redaction-messages-empty");
                builder.AddComponentParameter(48, "Rows", _marks.Messages);
                builder.AddComponentParameter(49, "OnGoToMessage", EventCallback.Factory.Create<string>(this, OnGoToMessage));
                builder.AddComponentParameter(50, "OnRemoveMark", EventCallback.Factory.Create<string>(this, RemoveMarkAsync));
                builder.CloseComponent();

                builder.CloseElement();

                if (ActiveViewId is not null)
                {
                    builder.OpenComponent<RuleHitHighlight>(51);
                    builder.AddComponentParameter(52, "Client", Client);
                    builder.AddComponentParameter(53, "ViewId", ActiveViewId);
                    builder.AddComponentParameter(54, "Rule", _findRule);
                    builder.AddComponentParameter(55, "Messages", Messages);
                    builder.AddComponentParameter(56, "CurrentHitChanged", EventCallback.Factory.Create<string>(this, OnCurrentHitChanged));
                    builder.CloseComponent();
                }

                if (Error is not null)
                {
                    builder.OpenElement(57, "div");
                    builder.AddAttribute(58, "class", "redaction-panel-error");
                    builder.AddAttribute(59, "role", "alert");
                    builder.AddContent(60, Error);
                    builder.CloseElement();
                }

                builder.OpenComponent<CreateOrCloneView>(61);
                builder.AddComponentParameter(62, "Client", Client);
                builder.AddComponentParameter(63, "ChatId", ChatId);
                builder.AddComponentParameter(64, "StartsOpen", false);
                builder.AddComponentParameter(65, "SourceViewId", ActiveViewId);
                builder.AddComponentParameter(66, "ViewCreated", EventCallback.Factory.Create<RedactionViewDto>(this, OnViewCreated));
                builder.AddComponentParameter(67, "ViewRenamed", EventCallback.Factory.Create<string>(this, OnViewRenamed));
                builder.AddComponentReferenceCapture(68, component => _createOrClone = (CreateOrCloneView)component);
                builder.CloseComponent();

                builder.OpenComponent<AutoRedactReview>(69);
                builder.AddComponentParameter(70, "Client", Client);
                builder.AddComponentParameter(71, "ChatId", ChatId);
                builder.AddComponentParameter(72, "Messages", Messages);
                builder.AddComponentParameter(73, "Open", ReviewOpen);
                builder.AddComponentParameter(74, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnReviewOpenChanged));
                builder.AddComponentParameter(75, "Settled", EventCallback.Factory.Create(this, RefreshMarksAsync));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Resolves the active view when it changed, and refreshes the marks
        /// when the view or the number of messages changed.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // While the feature is off nothing is resolved or fetched, so the view and marks stay
            // as they were until it is enabled again.
            if (!RedactionEnabled)
            {
                return;
            }
            // The stored entity is compared by id, so a parent that changes ActiveViewId alone
            // still triggers a fresh resolve.
            if (_activeView is null || _activeView.ViewId != ActiveViewId)
            {
                await ResolveActiveViewAsync();
            }
            // Marks are refetched only when the view id or the message count moves; an edit that
            // keeps the count unchanged does not refresh them here.
            if (_resolvedViewId != ActiveViewId || _resolvedMessageCount != Messages.Count)
            {
                // The snapshot is taken before the await so that a re-entrant parameter set during
                // the refresh does not start a second one.
                _resolvedViewId = ActiveViewId;
                _resolvedMessageCount = Messages.Count;
                await RefreshMarksAsync();
            }
        }

        /// <summary>
        /// Starts at -1 so the first parameter set always differs from any real count (zero
        /// included) and loads the marks once.
        /// </summary>
        private int _resolvedMessageCount = -1;

        /// <summary>
        /// Resolves the active view. Without a stored id, the chat's most
        /// recently used view is taken, falling back to a default view
        /// (<see cref="IRedactionClient.EnsureDefaultViewAsync"/>). With a stored
        /// id, the matching view in the chat's list is taken; when none
        /// matches, nothing changes.
        /// </summary>
        private async Task ResolveActiveViewAsync()
        {
            // With no id, the most recently used view wins, and only when there is none is a
            // default ensured. With an id, only a view listed for this chat is accepted.
            var full = ActiveViewId is null
                ? await Client!.GetMostRecentlyUsedViewAsync(ChatId)
                    ?? await Client.EnsureDefaultViewAsync(ChatId)
                : (await Client!.ListViewsAsync(ChatId))
                    .FirstOrDefault(v => v.ViewId == ActiveViewId);
            // When nothing matches, the previous _activeView and ActiveViewId are left untouched
            // rather than cleared.
            if (full is null)
            {
                return;
            }
            _activeView = full;
            // The parent is told only when the resolved id differs, which avoids a callback loop
            // when the id was already bound.
            if (ActiveViewId != full.ViewId)
            {
                // The local field is set before the callback so this render already uses the new
                // id, whatever the parent does with it.
                ActiveViewId = full.ViewId;
                await ActiveViewIdChanged.InvokeAsync(full.ViewId);
            }
        }

        /// <summary>
        /// A view-menu intent from the active view row: archive the active view
        /// and resolve a new one, or open the create/clone dialog to create,
        /// clone or rename.
        /// </summary>
        private async Task OnViewIntentAsync(ActiveViewRow.ViewMenuIntent intent)
        {
            try
            {
                // Archive with no resolved view falls through to the dialog branch and opens it in
                // Create mode, because the switch default is Create.
                if (intent == ActiveViewRow.ViewMenuIntent.Archive && _activeView is not null)
                {
                    await Client!.ArchiveViewAsync(_activeView.ViewId);
                    // Both fields are cleared before resolving, so ResolveActiveViewAsync takes
                    // the most recently used or default path instead of looking up the archived
                    // id.
                    ActiveViewId = null;
                    _activeView = null;
                    await ResolveActiveViewAsync();
                    await RefreshMarksAsync();
                }
                else
                {
                    // The reference is captured only after the dialog has rendered, so an intent
                    // arriving before that is silently ignored.
                    _createOrClone?.Open(intent switch
                    {
                        ActiveViewRow.ViewMenuIntent.Rename => CreateOrCloneView.OpenMode.Rename,
                        ActiveViewRow.ViewMenuIntent.Clone => CreateOrCloneView.OpenMode.Clone,
                        _ => CreateOrCloneView.OpenMode.Create,
                    });
                }
                // A successful intent clears any earlier view error; a thrown one replaces it with
                // the exception message shown in the alert.
                _viewError = null;
            }
            catch (Exception ex)
            {
                _viewError = ex.Message;
            }
        }

        /// <summary>
        /// The dialog's create/clone — make the created view active and
        /// refresh the marks.
        /// </summary>
        private async Task OnViewCreated(RedactionViewDto view)
        {
            // The server is told first, so if it throws, the panel keeps its previous view and the
            // marks are not refreshed.
            await Client!.SetActiveViewAsync(view.ViewId);
            _activeView = view;
            ActiveViewId = view.ViewId;
            await ActiveViewIdChanged.InvokeAsync(view.ViewId);
            await RefreshMarksAsync();
        }

        /// <summary>The dialog's rename/fork — re-fetch the view list and take
        /// the panel's copy of the renamed view from it, keeping the current
        /// one when the id is not listed.</summary>
        private async Task OnViewRenamed(string viewId)
        {
            var views = await Client!.ListViewsAsync(ChatId);
            // Only the displayed entity is updated; ActiveViewId stays as it was even if viewId
            // names a different view.
            _activeView = views.FirstOrDefault(v => v.ViewId == viewId) ?? _activeView;
        }

        private async Task RemoveMarkAsync(string markId)
        {
            // The active view and messages are passed so the source can reload its rows after the
            // removal.
            await _marks.RemoveAsync(markId, ActiveViewId, Messages);
        }

        private Task OnFindRuleAsync(RedactionRuleDto rule)
        {
            // A second request for the walking rule stops the walk; any other
            // rule replaces it.
            _findRule = _findRule?.RuleId == rule.RuleId ? null : rule;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A hit in the rule match navigation is forwarded as a go-to-message request to the
        /// parent.
        /// </summary>
        private Task OnCurrentHitChanged(string messageId) =>
            OnGoToMessage.InvokeAsync(messageId);

        private async Task OnPositionChanged(RedactionPanelPosition position)
        {
            // The local copy is updated at once so the panel re-docks before the parent echoes the
            // value back.
            Position = position;
            await PositionChanged.InvokeAsync(position);
        }

        private async Task OnReviewOpenChanged(bool open)
        {
            // Kept in sync locally so the review renders with the new state even if the parent
            // does not rebind.
            ReviewOpen = open;
            await ReviewOpenChanged.InvokeAsync(open);
        }
    }
}
