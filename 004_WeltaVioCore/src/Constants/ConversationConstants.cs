/*
 * Conversation paging values, a default page of 50 and a maximum of 200, plus two sort-order
 * names.
 */
namespace WeltaVio.Core.Constants;

public static class ConversationConstants
{
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 200;

    public const string SortOrderMostRecent = "MostRecent";
    public const string SortOrderAlphabetic = "Alphabetic";
}
