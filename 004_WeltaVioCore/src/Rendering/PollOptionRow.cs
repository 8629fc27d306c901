/*
 * Template node for one poll option row: text, count, voter chips, selection flag and bubble
 * style.
 */
using System.Collections.Generic;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

public sealed record PollOptionRow(
    string OptionText,
    int VoteCount,
    IReadOnlyList<PollVoter> Voters,
    bool IsSelected,
    BubbleStyle BubbleStyle = BubbleStyle.Styled) : ITemplateNode;
