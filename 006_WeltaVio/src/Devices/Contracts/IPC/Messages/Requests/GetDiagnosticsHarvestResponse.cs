using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// A ready-made diagnostics fragment returned by the serving Service, for a caller whose own
/// end plausibly lacks one of the files/identity this fragment composes — e.g. the already-
/// shipped main window talking to a newly-upgraded Service after a companion-only update. A
/// caller that already has its own copy of these same files (the interim build-foundation
/// window shipped separately with its own harvest) should not need this; an older Service
/// simply returns a failure (unknown message type), which such a caller treats the same as
/// this fragment being empty.
/// </summary>
[MessageContract]
public class GetDiagnosticsHarvestResponse : ResponseBase
{
    /// <summary>
    /// A suggested file name for this fragment, or null when the server could not produce
    /// one (e.g. no cached connected-device info at the time of the request).
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// The fragment text itself, or null for the same reasons as <see cref="FileName"/>.
    /// </summary>
    public string? Content { get; set; }
}
