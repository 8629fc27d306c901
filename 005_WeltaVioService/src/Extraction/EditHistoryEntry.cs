namespace WeltaVio.Service.Extraction;

/// <summary>
/// One earlier version of an edited message, from message_summary_info's edit chain.
/// </summary>
public class EditHistoryEntry
{
    public string Text { get; set; } = string.Empty;

    public DateTime Date { get; set; }
}
