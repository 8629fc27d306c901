namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Distinguishes whether a reference to a typedstream object opens a new
/// class declaration or resolves to a previously seen one.
/// </summary>
internal enum ObjectReferenceKind
{
    /// <summary>
    /// NewClass means the reference opens a new class declaration rather than resolving to one
    /// already seen.
    /// </summary>
    NewClass,
    /// <summary>
    /// BackReference resolves to a class declared earlier in the same stream.
    /// </summary>
    BackReference,
}

/// <summary>
/// Decoder-internal record carrying a typedstream object reference. The
/// Kind enum distinguishes a new declaration from a back-reference; the
/// class name identifies the referenced class.
/// </summary>
/// <param name="Kind">Whether this reference opens a new declaration or resolves to a prior one.</param>
/// <param name="ClassName">Typedstream class name.</param>
internal sealed record ObjectReference(ObjectReferenceKind Kind, string ClassName);
