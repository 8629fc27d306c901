namespace WeltaVio.Core.Rendering;


/// <summary>
/// An email address with a display label.
/// </summary>
public sealed record ContactCardEmail(string Address, string Label)
{
}
