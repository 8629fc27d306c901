using System;
using System.Diagnostics;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// What a second resident instance of the same product found when it tried to publish its record.
/// </summary>
public enum CollisionOutcome
{
    /// <summary>No record existed; this instance publishes normally.</summary>
    None,

    /// <summary>The record shows a crashed predecessor; the anomaly is reported and this instance recovers.</summary>
    Reported,

    /// <summary>The record names a peer that is verifiably alive; this instance must exit.</summary>
    Fatal,
    WaitedForOtherParty,
    FailedRatherThanWait
}

/// <summary>
/// A Windows Job Object configured to kill every process assigned to it when the last handle to it
/// closes.
/// </summary>
public interface IProcessJobObject : IDisposable
{
    /// <summary>
    /// Once added, the process is killed when the last handle to the job closes, so the owner must
    /// keep the object alive.
    /// </summary>
    void AddProcess(Process process);
}
