/*
 * Collects one message's render hints into a single string-keyed dictionary. A feature adds keys
 * only when the context carries data for it, so a consumer can treat a missing key as "feature
 * absent". Build runs the six helpers in a fixed order against the same dictionary. The search
 * step depends on that order and on its own earlier writes: it checks for an existing
 * current-match flag before adding one. Redaction and highlight write to separate keys, so both
 * can appear for the same message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Shared Hyperlink/MarginIndex/SearchMatch/Redaction/Highlight hints injection for the render pipeline.
/// </summary>
internal static class BubbleHints
{
    /// <summary>
    /// Builds the shared media, Hyperlink, MarginIndex, SearchMatch, Redaction and Highlight hints
    /// from a <see cref="MessageRenderContext"/>.
    /// </summary>
    public static Dictionary<string, object> Build(MessageRenderContext ctx)
    {
        var hints = new Dictionary<string, object>();
        AddMediaHints(ctx, hints);
        AddHyperlinkHints(ctx, hints);
        AddIndexHints(ctx, hints);
        AddSearchHints(ctx, hints);
        AddRedactionHints(ctx, hints);
        AddHighlightHints(ctx, hints);
        return hints;
    }

    /// <summary>
    /// Each loop overwrites the same key. With several qualifying attachments, the last one with a
    /// file path wins. Auto-replay items are excluded from the video loop, so a GIF never also
    /// becomes the video source.
    /// </summary>
    private static void AddMediaHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        // GIF: use auto-animate path, not static thumbnail
        foreach (var gif in ctx.AttachmentMedia.Where(m => m.IsAutoReplay && m.FilePath != null))
            hints["wpf:gif_source"] = gif.FilePath!;

        // Video source
        foreach (var video in ctx.AttachmentMedia.Where(
            m => m.IsVideo && !m.IsAutoReplay && m.FilePath != null))
            hints["wpf:video_source"] = video.FilePath!;

        // The whole attachment list is published only when non-empty, so an empty list never
        // produces the key.
        if (ctx.AttachmentMedia.Count > 0)
            hints["wpf:media_attachments"] = ctx.AttachmentMedia;
    }

    private static void AddHyperlinkHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        if (ctx.DetectedUrls.Count > 0)
            hints["wpf:hyperlink_urls"] = ctx.DetectedUrls;
    }

    private static void AddIndexHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        if (ctx.MessageIndex.HasValue)
            hints["pdf:margin_index"] = ctx.MessageIndex.Value;
    }

    private static void AddSearchHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        // The current-match flag is set here whenever spans exist, even if there is no search
        // term.
        if (ctx.MatchSpans.Count > 0)
        {
            hints["wpf:search_match_spans"] = ctx.MatchSpans;
            hints["wpf:is_current_search_match"] = ctx.IsCurrentSearchMatch;
        }

        // A whitespace-only term still counts here, because only null and empty strings are
        // skipped.
        if (!string.IsNullOrEmpty(ctx.SearchTerm))
        {
            hints["wpf:search_term"] = ctx.SearchTerm!;
            // Also set the flag even when no per-message spans so the consumer
            // knows whether this message holds the "current" match.
            if (!hints.ContainsKey("wpf:is_current_search_match"))
                hints["wpf:is_current_search_match"] = ctx.IsCurrentSearchMatch;
        }
    }

    private static void AddRedactionHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        var active = ctx.EffectiveRedactions;
        if (active is null) return;

        // A whole-message redaction returns early, so any spans alongside it are not emitted.
        if (active.WholeMessageRedacted)
        {
            hints["wpf:whole_message_redacted"] = true;
            return;
        }

        // Each span becomes (start, length), not (start, end). For example, Start 4 and End 10
        // become (4, 6, Source, MarkId).
        if (active.Spans.Count > 0)
        {
            // Convert spans to (start, length, source, mark id) tuples for easier binding
            hints["wpf:mask_spans"] = active.Spans.Select(s => (s.Start, s.End - s.Start, s.Source, s.MarkId)).ToList().AsReadOnly();
        }
    }

    private static void AddHighlightHints(MessageRenderContext ctx,
        Dictionary<string, object> hints)
    {
        var highlight = ctx.OffStateHighlightRedactions;
        if (highlight is null) return;

        // This mirrors the redaction rules: a whole-message highlight suppresses the span list.
        if (highlight.WholeMessageRedacted)
        {
            hints["wpf:whole_message_highlighted"] = true;
            return;
        }

        if (highlight.Spans.Count > 0)
        {
            hints["wpf:highlight_spans"] = highlight.Spans
                .Select(s => (s.Start, s.End - s.Start, s.Source, s.MarkId))
                .ToList().AsReadOnly();
        }
    }
}
