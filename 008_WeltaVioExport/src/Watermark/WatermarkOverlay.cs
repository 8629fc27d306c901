/*
 * Draws a large rotated, semi-transparent text watermark on a QuestPDF page. ShouldApply returns
 * true only for the Free tier. The watermark text names the pricing address resolved at each
 * access, with its scheme removed.
 */
using System;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using WeltaVio.Core.Constants;
using WeltaVio.Core.Licensing;

namespace WeltaVio.Export.Watermark;

public static class WatermarkOverlay
{
    private const float FontSize = 36f;
    private const float RotationDegrees = -45f;
    private const byte AlphaByte = 51; // ~20% alpha
    private static string WatermarkText =>
        $"WeltaVio Free — Upgrade at {StripScheme(WeltavioUrls.Resolve().Pricing)}";

    private static string StripScheme(string url)
        => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url[8..]
         : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? url[7..]
         : url;

    public static void Apply(PageDescriptor page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The foreground layer draws over the page content. The text is centered both ways and
        // then rotated -45 degrees, so it runs diagonally across the page.
        page.Foreground()
            .AlignCenter()
            .AlignMiddle()
            .Rotate(RotationDegrees)
            .Text(WatermarkText)
            .FontSize(FontSize)
            .FontColor(Colors.Grey.Medium.WithAlpha(AlphaByte));
    }

    public static bool ShouldApply(LicenseTier tier) => tier == LicenseTier.Free;
}
