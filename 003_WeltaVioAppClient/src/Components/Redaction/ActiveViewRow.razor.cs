using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction
{
    /// <summary>
    /// The always-visible redaction control row that sits above a conversation: the
    /// active-view readout on the left and the "Manage views" dropdown on the right.
    ///
    /// The readout always names a view — literally "Default" for a chat with no saved
    /// <see cref="RedactionViewDto"/> of its own. The dropdown's management actions (rename,
    /// clone, archive) are disabled until there is a saved view to manage; only
    /// "+ New view from this one…" stays available while the chat is still on <c>Default</c>.
    /// The row performs no I/O: the host owns both the active view and what each action does,
    /// reporting which one fired through <see cref="OnIntent"/>.
    /// </summary>
    public partial class ActiveViewRow : ComponentBase
    {
        /// <summary>
        /// Every action the dropdown can raise: the actions on an existing view, plus
        /// creation, which works from no saved view at all.
        /// </summary>
        public enum ViewMenuIntent
        {
            /// <summary>Rename the active view.</summary>
            Rename,

            /// <summary>Clone the active view into an editable copy.</summary>
            Clone,

            /// <summary>Archive the active view.</summary>
            Archive,

            /// <summary>Create a new view from the active one.</summary>
            Create
        }

        /// <summary>
        /// One dropdown entry. <see cref="RequiresView"/> marks the management actions that
        /// cannot apply while the chat is still on Default; <see cref="SeparatedAbove"/> sets
        /// the visual break between management and creation; <see cref="TestId"/> is the
        /// entry's optional test id.
        /// </summary>
        private sealed record MenuEntry(
            string Label,
            ViewMenuIntent Intent,
            bool RequiresView,
            bool SeparatedAbove,
            string? TestId = null);

        /// <summary>
        /// Fixed content and order: Rename, Clone, Archive, then New view. Only
        /// <c>New view from this one…</c> carries a test id.
        /// </summary>
        private static readonly MenuEntry[] MenuItems =
        [
            new("Rename…", ViewMenuIntent.Rename, RequiresView: true, SeparatedAbove: false),
            new("Clone view…", ViewMenuIntent.Clone, RequiresView: true, SeparatedAbove: false),
            new("Archive view…", ViewMenuIntent.Archive, RequiresView: true, SeparatedAbove: false),
            new("+ New view from this one…", ViewMenuIntent.Create, RequiresView: false, SeparatedAbove: true, TestId: "redaction-manage-views-create"),
        ];

        /// <summary>
        /// The active view, or <c>null</c> while the chat still falls back to Default.
        /// </summary>
        [Parameter]
        public RedactionViewDto? ActiveView { get; set; }

        /// <summary>
        /// Raised with the action the member chose — Rename, Clone, Archive or Create. The
        /// host owns the dialogs each intent opens and the calls they perform.
        /// </summary>
        [Parameter]
        public EventCallback<ViewMenuIntent> OnIntent { get; set; }

        /// <summary>Whether the dropdown panel is visible.</summary>
        private bool _menuOpen;

        /// <summary>
        /// The name the readout shows: the view's own name, or <c>Default</c> while the chat
        /// falls back or the name is empty.
        /// </summary>
        private string DisplayName =>
            !string.IsNullOrEmpty(ActiveView?.Name) ? ActiveView!.Name! : "Default";

        /// <summary>
        /// The id of the active view, or <c>null</c> while the chat falls back to Default.
        /// </summary>
        private string? ActiveViewId => ActiveView?.ViewId;

        /// <summary>
        /// Opens or closes the dropdown. Bound to the trigger button, so a second tap on it
        /// closes the panel again.
        /// </summary>
        private void ToggleMenu() => _menuOpen = !_menuOpen;

        /// <summary>
        /// Closes the dropdown and reports the chosen action. The panel closes first so the
        /// dialog the host opens in response is never stacked beneath it.
        /// </summary>
        /// <param name="intent">The action the member chose.</param>
        private async Task InvokeAsync(ViewMenuIntent intent)
        {
            // The panel closes before the host is told, so a dialog the host opens in response
            // never renders beneath an open menu. This also holds when no host handler is bound.
            _menuOpen = false;
            // Disabled entries never reach this point: the markup disables every RequiresView
            // entry while ActiveViewId is null. Create is therefore the only intent that can
            // arrive with no saved view.
            await OnIntent.InvokeAsync(intent);
        }
    }
}
