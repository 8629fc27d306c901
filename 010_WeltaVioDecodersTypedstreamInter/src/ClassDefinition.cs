namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// One class record in a typedstream archive's class chain.
/// </summary>
/// <remarks>
/// <para>
/// Wire shape: <c>84 [UInt8 nameLength] [ASCII name] [UInt8 reserved]</c>.
/// </para>
/// <para>
/// <see cref="Version"/> holds the reserved byte that follows the name.
/// </para>
/// </remarks>
internal sealed record ClassDefinition(
    string Name,
    int Version,
    ClassDefinition? Parent);
