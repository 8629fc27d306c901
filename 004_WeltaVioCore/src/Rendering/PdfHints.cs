namespace WeltaVio.Core.Rendering;

/// <summary>
/// Keys under <see cref="TemplateNode.Hints"/> per the phase spec. WPF leaves these ignored; PDF writer reads them.
/// </summary>
public static class PdfHints
{
    /// <summary>
    /// Keys are prefixed "pdf:" so they cannot collide with the "wpf:" keys in the same Hints map.
    /// </summary>
    public const string MarginIndex = "pdf:margin_index";
    public const string BatesNumber = "pdf:bates_number";
    public const string PageBreakBefore = "pdf:page_break_before";
    public const string FlushLeft = "pdf:flush_left";
}
