using System;
namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// Resolved physical page geometry. All values are in output units.
/// </summary>
/// <param name="ColumnLayout">Single or dual column mode; <see cref="ColumnGutterWidth"/> is in output units.</param>
public record PageSetup(
    float Width,
    float Height,
    float MarginTop,
    float MarginBottom,
    float MarginLeft,
    float MarginRight,
    PageOrientation Orientation,
    ColumnLayout ColumnLayout,
    float ColumnGutterWidth);
