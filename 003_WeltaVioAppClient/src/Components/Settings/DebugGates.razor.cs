using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings Debug tab: surfaces the debug gates that drive demo data and the floating debug
/// window. Gate overrides are held in memory only and do not survive a reload.
/// </summary>
public class DebugGates : Microsoft.AspNetCore.Components.ComponentBase
{
    private const string DemoDeviceUdid = "DEMO-0000-DEMO-DEVICE";

#if DEBUG
    private static readonly bool IsDebugBuild = true;
#else
    private static readonly bool IsDebugBuild = false;
#endif

    private static readonly string[] DebugGateNames = new[]
    {
        "Demo device",
        "Verbose logging",
    };

    private readonly System.Collections.Generic.HashSet<string> _overrides =
        new(System.StringComparer.Ordinal);

    private bool _floatingWindowOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-debug-gates");
        builder.AddAttribute(2, "data-testid", "settings-debug-gates");
        builder.AddAttribute(3, "data-zoom-target", "settings-debug-gates");
        builder.AddMarkupContent(4, "<h3 class=\"settings-section-title\">Debug</h3>");

        if (IsDebugBuild)
        {
            builder.OpenRegion(5);
            RenderGateValues(builder);
            builder.CloseRegion();

            builder.OpenRegion(6);
            RenderOverrides(builder);
            builder.CloseRegion();

            builder.OpenRegion(7);
            RenderFloatingWindow(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.AddMarkupContent(8,
                "<p class=\"settings-debug-empty\" data-testid=\"settings-debug-empty\">"
                + "No debug gates are active in this build.</p>");
        }

        builder.CloseElement();
    }

    private void RenderGateValues(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "settings-debug-gate-list");

        builder.OpenElement(2, "li");
        builder.AddAttribute(3, "class", "settings-debug-gate");
        builder.AddAttribute(4, "data-testid", "settings-debug-gate");
        builder.AddMarkupContent(5, "<span class=\"settings-debug-gate-name\">Demo device</span> ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "settings-debug-gate-value");
        builder.AddContent(8, DemoDeviceUdid);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderOverrides(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-debug-gate-overrides");
        builder.AddAttribute(2, "data-testid", "settings-debug-gate-overrides");
        builder.AddMarkupContent(3, "<h4 class=\"settings-debug-subheading\">Gate overrides</h4> ");

        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "settings-debug-override-list");
        foreach (var gate in DebugGateNames)
        {
            builder.OpenElement(6, "li");
            builder.AddAttribute(7, "class", "settings-debug-override");
            builder.AddAttribute(8, "data-testid", "settings-debug-override");

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "settings-debug-override-name");
            builder.AddContent(11, gate);
            builder.CloseElement();

            builder.AddMarkupContent(12, " ");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "settings-debug-override-toggle");
            builder.AddAttribute(16, "data-testid", "settings-debug-override-toggle");
            builder.AddAttribute(17, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOverride(gate)));
            builder.AddContent(18, IsOverridden(gate) ? "On" : "Off");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFloatingWindow(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "settings-debug-floating-toggle");
        builder.AddAttribute(3, "data-testid", "settings-debug-floating-toggle");
        builder.AddAttribute(4, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _floatingWindowOpen = !_floatingWindowOpen));
        builder.AddContent(5, _floatingWindowOpen ? "Hide debug window" : "Show debug window");
        builder.CloseElement();

        if (!_floatingWindowOpen)
        {
            return;
        }

        builder.OpenElement(6, "aside");
        builder.AddAttribute(7, "class", "settings-debug-floating-window");
        builder.AddAttribute(8, "role", "dialog");
        builder.AddAttribute(9, "aria-label", "Debug window");
        builder.AddAttribute(10, "data-testid", "settings-debug-floating-window");

        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "settings-debug-floating-header");
        builder.AddMarkupContent(13, "<span class=\"settings-debug-floating-title\">Debug window</span> ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "settings-debug-floating-close");
        builder.AddAttribute(17, "aria-label", "Close debug window");
        builder.AddAttribute(18, "data-testid", "settings-debug-floating-close");
        builder.AddAttribute(19, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _floatingWindowOpen = false));
        builder.AddMarkupContent(20, "&times;");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "dl");
        builder.AddAttribute(23, "class", "settings-debug-floating-body");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "settings-debug-floating-row");
        builder.AddMarkupContent(26, "<dt class=\"settings-debug-floating-key\">Demo device</dt> ");
        builder.OpenElement(27, "dd");
        builder.AddAttribute(28, "class", "settings-debug-floating-value");
        builder.AddContent(29, DemoDeviceUdid);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(30, " ");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "settings-debug-floating-row");
        builder.AddMarkupContent(33, "<dt class=\"settings-debug-floating-key\">Overrides active</dt> ");
        builder.OpenElement(34, "dd");
        builder.AddAttribute(35, "class", "settings-debug-floating-value");
        builder.AddContent(36, _overrides.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private bool IsOverridden(string gate) => _overrides.Contains(gate);

    private void ToggleOverride(string gate)
    {
        if (!_overrides.Remove(gate))
        {
            _overrides.Add(gate);
        }
    }
}
