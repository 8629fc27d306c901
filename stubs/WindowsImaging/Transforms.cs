// Stand-in for WPF's System.Windows.Media transforms (only what 005's WicImageRasterizer calls),
// for builds off Windows. Each transform is an SKMatrix that TransformedBitmap applies.
using SkiaSharp;

namespace System.Windows.Media;

public abstract class Transform
{
    internal abstract SKMatrix Matrix { get; }
}

public sealed class ScaleTransform(double scaleX, double scaleY) : Transform
{
    internal override SKMatrix Matrix => SKMatrix.CreateScale((float)scaleX, (float)scaleY);
}

/// <summary>Clockwise rotation in degrees (y axis pointing down, as in WPF).</summary>
public sealed class RotateTransform(double angle) : Transform
{
    internal override SKMatrix Matrix => SKMatrix.CreateRotationDegrees((float)angle);
}

/// <summary>Applies its children in order: the first child first.</summary>
public sealed class TransformGroup : Transform
{
    public List<Transform> Children { get; } = new();

    internal override SKMatrix Matrix =>
        Children.Aggregate(SKMatrix.Identity, (applied, next) => SKMatrix.Concat(next.Matrix, applied));
}
