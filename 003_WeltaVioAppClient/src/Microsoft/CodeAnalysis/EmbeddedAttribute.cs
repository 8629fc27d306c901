// Local definition of the compiler's embedded-marker attribute, declared in the
// namespace where the compiler looks it up.
namespace Microsoft.CodeAnalysis;

/// <summary>
/// Declared locally so the compiler can find this marker type by name in this namespace; the
/// declaration has no members.
/// </summary>
internal sealed class EmbeddedAttribute : System.Attribute;
