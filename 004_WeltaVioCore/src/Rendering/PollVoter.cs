using System;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Single voter chip.
/// </summary>
public sealed record PollVoter(string Name, DateTime VotedAtUtc);
