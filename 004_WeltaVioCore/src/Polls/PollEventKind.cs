namespace WeltaVio.Core.Polls;

/// <summary>Status of a parsed poll event.</summary>
public enum PollEventKind
{
    /// <summary>Effective creation event (initial poll or recreate after deletion).</summary>
    Creation,
    /// <summary>New options added after the current creation epoch.</summary>
    OptionsAdded,
    /// <summary>Vote, or unvote (<see cref="PollEvent.Count"/> = 0).</summary>
    Vote,
    Create = Creation, UpdateCreate = OptionsAdded
}
