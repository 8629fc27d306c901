/*
 * Hint keys the WPF renderer reads from a template node; each constant's string value, not its
 * name, is the key looked up, and every key carries the wpf: prefix so it stays apart from the
 * pdf: keys.
 */
namespace WeltaVio.Core.Rendering;

/// <summary>
/// Keys under <see cref="TemplateNode.Hints"/> that the WPF renderer reads but that PDF ignores.
/// </summary>
public static class WpfHints
{
    public const string VideoSource = "wpf:video_source";
    public const string GifSource = "wpf:gif_source";
    public const string HyperlinkUrls = "wpf:hyperlink_urls";
    public const string HoverOverlay = "wpf:hover_overlay";
    public const string IsPlaying = "wpf:is_playing";
    public const string MediaAttachments = "wpf:media_attachments";
    public const string SearchMatchSpans = "wpf:search_match_spans";
    public const string IsCurrentSearchMatch = "wpf:is_current_search_match";
    public const string SearchTerm = "wpf:search_term";
    /// <summary>
    /// The stored key is wpf:mask_spans, so readers and writers must share this constant rather
    /// than build a key from its name.
    /// </summary>
    public const string RedactionSpans = "wpf:mask_spans";
    public const string WholeMessageRedacted = "wpf:whole_message_redacted";
    public const string HighlightSpans = "wpf:highlight_spans";
    public const string WholeMessageHighlighted = "wpf:whole_message_highlighted";
}
