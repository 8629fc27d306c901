namespace WeltaVio.Core.Rendering;

/// <summary>
/// Pure function from a template node tree to a backend-specific output. Both backends walk the same tree; output types differ by backend (FormattedText for WPF, SKPicture for PDF).
/// </summary>
/// <typeparam name="TOutput">Backend output type.</typeparam>
public interface ITemplateRenderer<TOutput>
{
    /// <summary>
    /// Must be pure: the same node yields equivalent output, because both backends walk the same
    /// tree.
    /// </summary>
    TOutput Render(ITemplateNode node);
}
