/*
 * Holds fixed QuestPDF colors, created once when the type initializes, for renderers to share.
 * Each is built from explicit ARGB bytes. DarkGray, DateHeaderGray and DividerGray match the hex
 * strings #3c3c43, #6d6d72 and #c7c7cc used by the builders.
 */
namespace WeltaVio.Export.Rendering;

/// <summary>
/// Shared QuestPDF <c>Color</c> singletons used across the export-scope renderers.
/// </summary>
public static class Colors
{
    public static readonly QuestPDF.Infrastructure.Color White = QuestPDF.Infrastructure.Color.FromARGB(255, 255, 255, 255);
    public static readonly QuestPDF.Infrastructure.Color PlaceholderBackground = QuestPDF.Infrastructure.Color.FromARGB(255, 58, 58, 58);
    public static readonly QuestPDF.Infrastructure.Color Black = QuestPDF.Infrastructure.Color.FromARGB(255, 0, 0, 0);
    /// <summary>
    /// This is the only color with alpha 0, so it draws nothing. ColorSchemes returns it as the
    /// border for every bubble.
    /// </summary>
    public static readonly QuestPDF.Infrastructure.Color Transparent = QuestPDF.Infrastructure.Color.FromARGB(0, 0, 0, 0);
    public static readonly QuestPDF.Infrastructure.Color LightGray = QuestPDF.Infrastructure.Color.FromARGB(255, 242, 242, 247);
    public static readonly QuestPDF.Infrastructure.Color MediumGray = QuestPDF.Infrastructure.Color.FromARGB(255, 142, 142, 147);
    public static readonly QuestPDF.Infrastructure.Color DarkGray = QuestPDF.Infrastructure.Color.FromARGB(255, 60, 60, 67);
    public static readonly QuestPDF.Infrastructure.Color DateHeaderGray = QuestPDF.Infrastructure.Color.FromARGB(255, 109, 109, 114);
    public static readonly QuestPDF.Infrastructure.Color DividerGray = QuestPDF.Infrastructure.Color.FromARGB(255, 199, 199, 204);
}
