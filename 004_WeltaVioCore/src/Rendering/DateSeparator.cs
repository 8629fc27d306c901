namespace WeltaVio.Core.Rendering;

/// <summary>
/// A date divider rendered between messages — a line of text in a given font, aligned within
/// the column.
/// </summary>
public sealed record DateSeparator(string Text, FontSpec Font, HAlign Align = HAlign.Center) : ITemplateNode;
