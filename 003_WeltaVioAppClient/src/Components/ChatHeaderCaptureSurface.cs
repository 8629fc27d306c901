/*
 * Holds the string identifiers for the chat header and the toolbar beneath it as compile-time
 * constants, so markup and tests can share one spelling of each.
 */
namespace WeltaVio.App.Client.Components;

internal static class ChatHeaderCaptureSurface
{
    internal const string ChatHeaderTestId = "chat-header";
    internal const string ChatHeaderTitleTestId = "chat-header-title";

    internal const string ChatToolbarTestId = "chat-toolbar";
    internal const string TimestampsToggleTestId = "chat-toolbar-timestamps";
    internal const string ExportButtonTestId = "chat-toolbar-export";
    internal const string TemplateDropdownTestId = "chat-toolbar-template";

    /// <summary>
    /// Every redaction identifier extends the toolbar prefix with "-redaction", so a prefix match
    /// on "chat-toolbar-redaction" picks up this whole group.
    /// </summary>
    internal const string RedactionToolbarTestId = "chat-toolbar-redaction";
    internal const string RedactionToggleTestId = "chat-toolbar-redaction-toggle";
    internal const string RedactionCountTestId = "chat-toolbar-redaction-count";
    internal const string RedactionPrevTestId = "chat-toolbar-redaction-prev";
    internal const string RedactionNextTestId = "chat-toolbar-redaction-next";
    internal const string RedactionLockedTestId = "chat-toolbar-redaction-locked";
    internal const string RedactionUpsellTestId = "chat-toolbar-redaction-upsell";

    /// <summary>
    /// Both banners also sit under the "chat-toolbar" prefix, so a broad prefix query on the
    /// toolbar matches them as well.
    /// </summary>
    internal const string SearchResultsBannerTestId = "chat-toolbar-search-banner";
    internal const string AutoRedactBannerTestId = "chat-toolbar-autoredact-banner";
}
