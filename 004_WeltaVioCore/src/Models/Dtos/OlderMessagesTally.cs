using System;

namespace WeltaVio.Core.Models.Dtos;

/// <summary>
/// Aggregate footprint of a contiguous run of older-history messages that lives
/// below the currently loaded window: how many there are, and the oldest date among them.
/// </summary>
/// <param name="Count">Number of messages strictly older than the reference.</param>
/// <param name="OldestHiddenDate">Earliest message date in that window, or <c>null</c> when there is none.</param>
public sealed record OlderMessagesTally(
    int Count,
    DateTime? OldestHiddenDate
);
