namespace WeltaVio.Core.Rendering;

/// <summary>
/// A contact rendered as a business card. <see cref="FullName"/> is the formatted
/// name; <see cref="StructuredName"/> is a subtitle. Each <see cref="Phones"/> /
/// <see cref="Emails"/> entry keeps its label (e.g. "Mobile", "Work").
/// <see cref="PhotoData"/> holds the raw photo bytes and may be null.
/// </summary>
public sealed record ContactCardNode(
    string FullName,
    string StructuredName,
    IReadOnlyList<ContactCardEntry> Phones,
    IReadOnlyList<ContactCardEntry> Emails,
    byte[]? PhotoData,
    string? FallbackFileName,
    FontSpec TitleFont,
    FontSpec BodyFont,
    string BorderColor,
    string BackgroundColor,
    float Width,
    string? DetailAnchor = null,
    string? Organization = null,
    string? PostalAddress = null) : ITemplateNode
{
}

/// <summary>One labelled row on the contact card.</summary>
public sealed record ContactCardEntry(string Value, string? Label);
