namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// Font descriptor in the <b>render-plan output unit system</b>.
/// </summary>
/// <param name="Family">Font family name.</param>
/// <param name="Size">Font size in output units.</param>
/// <param name="Color">Foreground text color.</param>
public record PlanFont(string Family, float Size, string Color);
