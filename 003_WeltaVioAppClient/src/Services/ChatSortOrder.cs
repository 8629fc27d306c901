namespace WeltaVio.App.Client.Services;

/// <summary>How the chat list is ordered.</summary>
public enum ChatSortOrder
{
    Recent,
    Alphabetical,
}
