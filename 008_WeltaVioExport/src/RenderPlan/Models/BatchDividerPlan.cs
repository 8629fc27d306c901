/*
 * Immutable record holding a conversation name, counts, date-range text and font.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record BatchDividerPlan(
    string ConversationName,
    int ParticipantCount,
    int MessageCount,
    string DateRange,
    PlanFont Font);
