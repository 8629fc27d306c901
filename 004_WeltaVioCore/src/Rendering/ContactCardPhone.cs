namespace WeltaVio.Core.Rendering;


/// <summary>
/// A phone or other contact number with a display label.
/// </summary>
public sealed record ContactCardPhone(string Number, string Label)
{
}
