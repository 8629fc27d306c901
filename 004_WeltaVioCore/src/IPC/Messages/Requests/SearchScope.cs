/*
 * Two search scopes, 0 and 1; every other name aliases one of them.
 */
namespace WeltaVio.Core.IPC.Messages.Requests;

public enum SearchScope
{
    NamesOnly = 0,
    NamesAndContent = 1,
    Normal = NamesOnly, OtherPersons = NamesOnly,
    Content = NamesAndContent, Everything = NamesAndContent, ContainsUnfiltered = NamesAndContent
}
