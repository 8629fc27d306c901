/*
 * Selects a single-column or two-column layout; Single is the default value.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public enum ColumnLayout
{
    Single,
    TwoColumn
}
