/*
 * Configures root routing: a Router scans the assembly that defines App for routable components. A
 * matched URL renders its page through RouteView with EmptyLayout as the fallback layout. An
 * unmatched URL renders ShellPlaceholder inside EmptyLayout via LayoutView, so both paths get the
 * same wrapper.
 */
using System;
using System.Reflection;

namespace WeltaVio.App.Client
{
    public class App : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The integer first arguments are sequence numbers that identify each position in the
            // render tree for diffing; they must stay fixed per call site rather than being
            // computed at run time.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
            // Only components in the assembly that defines App are searched for route templates.
            __builder.AddComponentParameter(1, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Assembly>(typeof(WeltaVio.App.Client.App).Assembly));
            __builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((Microsoft.AspNetCore.Components.RouteData routeData) => (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
                __builder2.AddComponentParameter(4, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                // Applied only to pages that declare no layout of their own.
                __builder2.AddComponentParameter(5, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(WeltaVio.App.Client.EmptyLayout)));
                __builder2.CloseComponent();
            })));
            __builder.AddAttribute(6, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                // An unmatched route has no page to carry a layout, so LayoutView applies
                // EmptyLayout explicitly around the placeholder.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(7);
                __builder2.AddComponentParameter(8, "Layout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(typeof(WeltaVio.App.Client.EmptyLayout)));
                __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.OpenComponent<WeltaVio.App.Client.ShellPlaceholder>(10);
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
