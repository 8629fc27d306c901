namespace WeltaVio.App.Client.Shell;

/// <summary>
/// Console's responsive navigation mode for the conversation area.
/// Accessibility Text Size overrides stay
/// root-font-rem-based and do not enter this calculation except as extra derived
/// width — see <c>docs/specs/app-redesign.md</c> "Mode contracts".
/// </summary>
public enum ResponsiveLayoutMode
{
    /// <summary>Below 760 CSS px. No flex-grow region, divider, or resize handle;
    /// the page renders exactly one surface at a time.</summary>
    OneSmall,

    /// <summary>760–1099 CSS px. No flex-grow region; the resize handle switches
    /// its action to switching panes instead of resizing.</summary>
    OneLarge,

    /// <summary>At or above 1100 CSS px (and at or above derived Conversation
    /// width + Chats width + 240px + divider). The only mode with a
    /// <c>fr</c> region, a visible divider, and a draggable resize handle.</summary>
    TwoPane,
}
