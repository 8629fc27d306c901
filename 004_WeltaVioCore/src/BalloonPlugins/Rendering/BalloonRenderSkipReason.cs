using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Structured reason a render returned null for a supported bundle with valid
/// decoded payload. Consumers switch on this — never substring-match
/// <see cref="BalloonRenderDiagnostic.Reason"/>.
/// </summary>
public enum BalloonRenderSkipReason
{
    /// <summary>
    /// Other is the catch-all. Callers switch on these members, so each new member needs a case
    /// wherever the switch is not exhaustive.
    /// </summary>
    NoStrokes,
    NoPositiveWidth,
    ZeroExtentBbox,
    UnsupportedDtVariant,
    DtSketchEmpty,
    Other,
}
