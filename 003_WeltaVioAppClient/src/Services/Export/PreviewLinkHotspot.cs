namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// A link region on a rendered preview page, in percent of the page, with the attachment it points at and the
/// resolved link target.
/// </summary>
public sealed record PreviewLinkHotspot(
    string AttachmentId,
    string Target,
    double LeftPercent,
    double TopPercent,
    double WidthPercent,
    double HeightPercent)
{
    /// <summary>
    /// Empty until the export client fills it from the attachment id.
    /// </summary>
    public string Href { get; init; } = string.Empty;
}
