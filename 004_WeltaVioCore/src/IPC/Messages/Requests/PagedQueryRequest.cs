namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Device query returned in pages.
/// </summary>
public class PagedQueryRequest : DeviceQueryRequest
{
    /// <summary>
    /// Zero-based page number, read together with PageSize.
    /// </summary>
    public int PageIndex { get; set; }

    public string? SortCols { get; set; }

    /// <summary>
    /// The default of 50 may be clamped lower by handlers whose pages are large.
    /// </summary>
    public int PageSize { get; set; } = 50;
}
