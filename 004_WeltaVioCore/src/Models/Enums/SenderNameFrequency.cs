#nullable enable

namespace WeltaVio.Core.Models.Enums;

/// <summary>
/// Cadence of sender-name display in Styled and Plain bubble styles. EveryMessage is the legacy behavior; FirstInRun shows the name only at the start of a consecutive-sender run, hiding "Sender" for tight grouped exchanges. Ignored by Compact style, which is already delta-rendered.
/// </summary>
public enum SenderNameFrequency
{
    /// <summary>
    /// EveryMessage is the legacy default; FirstInRun shows the name once per run of messages from
    /// the same sender.
    /// </summary>
    EveryMessage,
    FirstInRun
}
