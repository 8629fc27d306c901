using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Applies the update previously verified by <see cref="CheckForUpdatesRequest"/>: stages its files,
/// writes the pending-update marker and arms the supervised relaunch.
/// </summary>
/// <remarks>
/// <see cref="Version"/> is the operator's <em>confirmation</em> of the version this machine already
/// verified via <see cref="CheckForUpdatesRequest"/>. The supervisor stages exactly what it verified
/// — it never fetches a manifest to learn what to apply.
/// </remarks>
[MessageContract(ResponseType = typeof(ApplyUpdateResponse), Version = "1.0.0")]
public class ApplyUpdateRequest : RequestBase
{
    /// <summary>
    /// Null or empty carries no confirmation. Either way, the file set staged is the one verified
    /// by the earlier check.
    /// </summary>
    public string? Version { get; set; }
}
