/*
 * Two sort orders; Recent and ActiveFirst equal MostRecent, Alphabetical and DisplayName equal
 * Alphabetic.
 */
namespace WeltaVio.Core.Models;

public enum ConversationSortOrder
{
    MostRecent,
    Alphabetic,
    Recent = MostRecent, ActiveFirst = MostRecent, Alphabetical = Alphabetic, DisplayName = Alphabetic
}
