namespace WeltaVio.Core.Rendering;

/// <summary>
/// Position of a chat-bubble row within a consecutive-sender group. Drives painter-level geometry choices (corner radius, tail, vertical gap) consistently across the WPF and PDF cores.
/// </summary>
public enum BubbleSequencePosition
{
    /// <summary>Single-message group, or otherwise un-joined.</summary>
    Only,
    /// <summary>First row of a sequence with more rows after it.</summary>
    First,
    /// <summary>Inner row joined to both neighbors on each side.</summary>
    Middle,
    /// <summary>Final row of a sequence.</summary>
    Last,
    Single = Only
}
