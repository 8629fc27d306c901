using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// The prepare screen's lazy per-chat count — a full-chat populate is capped rows and
/// read-only, so one capped chat would freeze its counts for good; this asks Core to RE-RUN
/// its own read-only backup-and-populate for exactly this one chat (throttled client-side per
/// (view, chat)), then enforcement runs over the fresh rows. Core never prohibits — honest
/// fresh numbers, not a block (v3.5.2; the pre-3.5.2 curated-JSON fetch can't do this: the
/// device has no client-supplied source, and Core-side rendering is the source of truth).
/// </summary>
[MessageContract(ResponseType = typeof(CountRuleHitsForChatResponse))]
public class CountRuleHitsForChatRequest : RequestBase
{
    /// <summary>
    /// Re-runs a populate for this one chat before counting; clients throttle calls per (view,
    /// chat).
    /// </summary>
    public string ViewId { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
}
