namespace WeltaVio.Core.Rendering;

/// <summary>
/// Wraps a subtree so the search-highlight overlay does not paint around it.
/// </summary>
public sealed record SuppressSearchHighlight(ITemplateNode Child) : ITemplateNode;
