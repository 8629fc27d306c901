namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// A rectangle in device-independent pixels — plain value, no WPF dependency.
/// </summary>
public readonly record struct WorkArea(double Left, double Top, double Width, double Height)
{
    /// <summary>The right edge (<see cref="Left"/> + <see cref="Width"/>).</summary>
    public double Right => Left + Width;
    /// <summary>The bottom edge (<see cref="Top"/> + <see cref="Height"/>).</summary>
    public double Bottom => Top + Height;
    /// <summary>Whether the area is non-degenerate (positive width AND height).</summary>
    public bool IsUsable => Width > 0.0 && Height > 0.0;
}

/// <summary>A monitor's work area paired with its source/scale information.</summary>
/// <param name="Area">The monitor's work area, in device-independent pixels.</param>
/// <param name="Scale">The DPI scale of that monitor.</param>
public readonly record struct MonitorWorkArea(WorkArea Area, DipScale Scale);

/// <summary>
/// WPF's device-independent pixel model is authoritative: bounds FROM the live window backend are
/// already DIPs and pass through unchanged. This type converts physical rects to DIPs (and back)
/// via the target monitor's DPI.
/// </summary>
public readonly record struct DipScale(double Value)
{
    /// <summary>WPF's device-independent 96 DPI.</summary>
    public const double DefaultDpi = 96.0;
    /// <summary>The identity (100%) scale.</summary>
    public static DipScale Identity => new(1.0);

    /// <summary>Build from a monitor DPI. Non-finite/non-positive DPI is treated as identity.</summary>
    public static DipScale FromDpi(double dpi)
        => double.IsFinite(dpi) && dpi > 0 ? new DipScale(dpi / DefaultDpi) : Identity;

    /// <summary>Whether the scale itself is finite and positive.</summary>
    public bool IsUsable => double.IsFinite(Value) && Value > 0.0;
    /// <summary>The conversion factor, falling back to identity for a non-usable value.</summary>
    public double Factor => IsUsable ? Value : 1.0;

    /// <summary>Projects a DIP rect to physical pixels (multiply by the scale).</summary>
    public ShellWindowBounds ToPhysical(ShellWindowBounds dips) => Scale(dips, Factor);
    /// <summary>Projects a physical rect to DIPs (divide by the scale).</summary>
    public ShellWindowBounds ToDips(ShellWindowBounds physical) => Scale(physical, 1.0 / Factor);

    /// <summary>
    /// Scales all four values by one factor and keeps Maximized as is. At 150% (factor 1.5), a
    /// 100,50,800×600 DIP rect becomes 150,75,1200×900 physical, and ToDips divides by the same 1.5
    /// to get back to 100,50,800×600. Factor is never zero or non-finite, so neither direction can
    /// produce infinity or NaN from the scale alone.
    /// </summary>
    private static ShellWindowBounds Scale(ShellWindowBounds bounds, double factor)
        => bounds with { X = bounds.X * factor, Y = bounds.Y * factor, Width = bounds.Width * factor, Height = bounds.Height * factor };
}
