/*
 * Immutable record holding Bates stamp settings, with no logic of its own.
 */
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Export.RenderPlan.Models;

public record BatesStampPlan(
    string Prefix,
    string Separator,
    int Digits,
    BatesPlacement Placement,
    int StartNumber);
