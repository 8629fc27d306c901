using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace WeltaVio.Export.Watermark;

/// <summary>
/// The licensee line at the bottom of a conversation page footer.
/// </summary>
public static class LicenseeFooter
{
    public static void RenderLine(ColumnDescriptor column, string licenseeName)
    {
        ArgumentNullException.ThrowIfNull(column);
        column.Item().PaddingTop(1).AlignCenter().Text($"Licensed to {licenseeName}")
            .FontSize(7f)
            .FontColor(Colors.Grey.Medium);
    }
}
