using System.Collections.Generic;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Immutable context for rendering a contact card preview.
/// </summary>
/// <param name="StructuredName">Structured name of the contact.</param>
/// <param name="Phones">All phone entries of the contact.</param>
/// <param name="Emails">All email entries of the contact.</param>
/// <param name="FallbackFileName">Original file name of the contact card.</param>
public sealed record ContactCardContext(
    string? FullName,
    string? StructuredName,
    IReadOnlyList<ContactCardPhone> Phones,
    IReadOnlyList<ContactCardEmail> Emails,
    byte[]? PhotoData,
    string? FallbackFileName,
    string? Organization = null,
    string? PostalAddress = null);
