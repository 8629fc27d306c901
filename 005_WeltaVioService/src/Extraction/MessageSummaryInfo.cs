/*
 * Holds a message's edit chain and a Siri-sent flag; EditChain stays null until assigned.
 */
using System.Collections.Generic;

namespace WeltaVio.Service.Extraction;

public class MessageSummaryInfo
{
    public List<EditHistoryEntry> EditChain { get; set; }
    public bool IsSentBySiri { get; set; }
}
