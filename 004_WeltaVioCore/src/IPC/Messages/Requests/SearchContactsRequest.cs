/*
 * Contact search request and its reply, paired through the contract attribute; the request also
 * inherits the device query's where-clause and search-filter fields.
 */
using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Searches the device's contacts.
/// </summary>
[MessageContract(ResponseType = typeof(SearchContactsResponse))]
public class SearchContactsRequest : DeviceQueryRequest
{
    /// <summary>
    /// Search term; defaults to empty rather than null.
    /// </summary>
    public string Query { get; set; } = string.Empty;
}

[MessageContract]
public class SearchContactsResponse : ResponseBase
{
    public List<ContactDto> Contacts { get; set; } = new();
}
