/*
 * Request and reply for previewing a chat's messages older than a cutoff that match a term; the
 * reply pairs a hidden-message count with a short preview list.
 */
using System;
using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Previews messages of a chat older than <see cref="Cutoff"/> that match a search term.
/// </summary>
[MessageContract(ResponseType = typeof(SearchOlderMessagesPreviewResponse))]
public class SearchOlderMessagesPreviewRequest : DeviceQueryRequest
{
    public string ChatId { get; set; } = string.Empty;

    public DateTime Cutoff { get; set; }

    public string SearchTerm { get; set; } = string.Empty;

    /// <summary>
    /// Caps how many previews are returned; defaults to 5.
    /// </summary>
    public int MaxPreview { get; set; } = 5;
}

[MessageContract]
public class SearchOlderMessagesPreviewResponse : ResponseBase
{
    public int TotalHiddenCount { get; set; }

    public DateTime? EffectiveWindowStart { get; set; }

    /// <summary>
    /// Defaults to an empty array, so an unset reply still serializes a list.
    /// </summary>
    public IReadOnlyList<OlderMessagePreview> Previews { get; set; } = Array.Empty<OlderMessagePreview>();
}
