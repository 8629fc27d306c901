namespace WeltaVio.Service.Export;

/// <summary>
/// Represents a clickable link region on one page of an exported PDF.
/// </summary>
/// <param name="Uri">The target URI of the link.</param>
/// <param name="LeftPercent">Left edge relative to the page width.</param>
/// <param name="TopPercent">Top edge relative to the page height.</param>
/// <param name="WidthPercent">Width relative to the page width.</param>
/// <param name="HeightPercent">Height relative to the page height.</param>
public sealed record PdfLinkRect(
    string Uri,
    double LeftPercent,
    double TopPercent,
    double WidthPercent,
    double HeightPercent);
