/*
 * Immutable record returning a PageSetup and its margin clamp diagnostics together.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record PageSetupBuildResult(
    PageSetup PageSetup,
    MarginClampDiagnostics MarginClamp);
