/*
 * Int codes 0 to 7 for message kinds; Regular, System, Reactions and PollCreation only alias
 * existing codes.
 */
namespace WeltaVio.Core.Enums;

public enum MessageType : int
{
    Normal = 0,
    SystemEvent = 1,
    Reaction = 2,
    Sticker = 3,
    Poll = 4,
    PollVote = 5,
    TypingIndicator = 6,
    ThreadOriginator = 7,
    Regular = Normal, System = SystemEvent, Reactions = Reaction, PollCreation = Poll
}
