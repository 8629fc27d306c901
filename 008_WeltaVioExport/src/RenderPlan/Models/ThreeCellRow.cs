/*
 * Three-string record (left, center, right) that HeaderFooterPlan uses for its header and footer
 * rows.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record ThreeCellRow(string Left, string Center, string Right);
