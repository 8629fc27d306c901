/*
 * Reaction render modes; InlineDetail and TextOnly alias PillAndFootnote and FootnoteOnly.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ReactionRenderMode
{
    Pill,
    PillAndFootnote,
    FootnoteOnly,
    FullyHidden,
    InlineDetail = PillAndFootnote, TextOnly = FootnoteOnly
}
