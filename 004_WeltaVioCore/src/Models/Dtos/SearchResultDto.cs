using System;

namespace WeltaVio.Core.Models.Dtos;

/// <summary>
/// A message search result from the FTS5 full-text index.
/// </summary>
/// <remarks>
/// Equality is reference-based. <see cref="Rank"/> is the raw bm25 value —
/// SQLite's <c>bm25()</c> returns <em>lower</em> (more negative) for better
/// matches, not higher.
/// </remarks>
public class SearchResultDto {
    /// <summary>
    /// Equality is by reference, so two results for the same message are not deduplicated by
    /// equality.
    /// </summary>
    public required string MessageId {
        get;
        init;
    }
    public string? Content {
        get;
        init;
    }
    public DateTime MessageDate {
        get;
        init;
    }
    public required string ChatId {
        get;
        init;
    }
    public required string ChatName {
        get;
        init;
    }
    public string? SenderName {
        get;
        init;
    }

    /// <summary>
    /// FTS5 <c>snippet()</c> output with matched terms wrapped in
    /// <c>&lt;mark&gt;</c> tags.
    /// </summary>
    public required string HighlightSnippet {
        // The snippet holds markup, so renderers must keep the mark tags and avoid double-escaping
        // them.
        get;
        init;
    }

    /// <summary>
    /// bm25 score returned by FTS5.
    /// More-negative is a better match per the FTS5 convention.
    /// </summary>
    public double Rank {
        // To list best matches first, sort ascending. For example, a rank of -3.2 comes before
        // -1.1.
        get;
        init;
    }
}
