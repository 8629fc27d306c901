using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Stamps "PREVIEW" diagonally across the page foreground of preview renders, in the same
/// grey-alpha style as the free-tier <see cref="Watermark.WatermarkOverlay"/>.
/// </summary>
public static class PreviewWatermark
{
    internal const string Text = "PREVIEW";

    public static void Apply(PageDescriptor page)
    {
        ArgumentNullException.ThrowIfNull(page);
        page.Foreground()
            .AlignCenter()
            .AlignMiddle()
            .Rotate(-45f)
            .Text(Text)
            .FontSize(96f)
            .Bold()
            .FontColor(Colors.Grey.Medium.WithAlpha(51));
    }
}
