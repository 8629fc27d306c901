/*
 * Selects portrait or landscape pages; Portrait is the default value.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public enum PageOrientation
{
    Portrait,
    Landscape
}
