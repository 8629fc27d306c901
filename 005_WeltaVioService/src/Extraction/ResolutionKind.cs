namespace WeltaVio.Service.Extraction;

/// <summary>How a body was resolved.</summary>
public enum ResolutionKind
{
    /// <summary>
    /// Text and AttributedBody name where the body came from. Unresolved means neither source
    /// produced it.
    /// </summary>
    Text,
    AttributedBody,
    PlaceholderOnly,
    Empty,
    Unresolved,
    BundleContent
}
