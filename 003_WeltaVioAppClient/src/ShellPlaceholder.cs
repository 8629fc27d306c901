/*
 * Renders fixed markup for unmatched routes: a main element with the app title and a loading
 * message, with no parameters or state.
 */
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client
{
    public class ShellPlaceholder : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddMarkupContent(0, "<main class=\"shell-placeholder\"><h1>WeltaVio</h1>\r\n    <p>Loading your messages…</p></main>");
        }
    }
}
