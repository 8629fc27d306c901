namespace WeltaVio.Core.Polls;

/// <summary>
/// Poll event: new options, votes and the resulting tally.
/// </summary>
public sealed record PollEvent(
    PollEventKind Kind,
    string? ActorName,
    IReadOnlyList<PollPayloadDecoder.PollOption>? NewOptions,
    IReadOnlyList<string>? VotedOptionIds,
    IReadOnlyList<PollTallyOption>? Tally,
    bool TallyIsIosAuthored,
    bool TallyDisagreesWithIosSnapshot,
    bool IsLastInRun = true);

/// <summary>
/// One voter within a <see cref="PollTallyOption"/>: the voter's name and the
/// UTC time of the vote.
/// </summary>
public sealed record PollTallyVoter(string Name, DateTime VotedAtUtc);

/// <summary>
/// One option's running tally. <see cref="OptionText"/> is the option
/// label.
/// </summary>
public sealed record PollTallyOption(
    string OptionText,
    IReadOnlyList<PollTallyVoter> Voters);
