using System;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Prevents the machine from sleeping while a session runs.
/// </summary>
public interface ISleepBlocker
{
    /// <summary>Request that sleep stays blocked until the returned scope is disposed.</summary>
    /// <param name="reason">A short reason for the block.</param>
    /// <returns>A disposable scope; disposing releases the request.</returns>
    IDisposable Block(string reason);
}
