namespace WeltaVio.Core.Rendering;

/// <summary>
/// A node of the rendering template tree; renderers dispatch on the concrete node record.
/// </summary>
public interface ITemplateNode
{
}
