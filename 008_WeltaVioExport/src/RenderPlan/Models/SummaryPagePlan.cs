namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// Model-only plan for the summary page: conversation name, participants, the date range
/// covered and the message, image and attachment counts.
/// </summary>
public record SummaryPagePlan(
    string ConversationName,
    IReadOnlyList<string> ParticipantNames,
    string DateRange,
    int MessageCount,
    int ImageCount,
    int AttachmentCount,
    PlanFont Font);
