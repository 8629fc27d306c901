namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// The message-render pipeline lives in <c>WeltaVio.Shared</c> (<c>MessageRendererService</c>), which
/// CoreCLI does not reference — the same layering constraint that keeps it report-only throughout.
/// This interface lets the shared renderer expose its FAILING row to an orchestrator in that
/// assembly WITHOUT inverting the dependency graph by referencing it from Core.
///
/// <para>
/// Core's <see cref="WeltaVio.Core.Diagnostics.IIntegrityRenderReport"/> says "consumed when the
/// render pipeline is extended to use it" — that is this type.
/// </para>
///
/// <para>
/// Lives beside <c>IIntegrityRenderReport</c> on purpose: both are "evidence about what the render
/// pipeline did", and the intended implementation of <see cref="FormatReport"/> is pure string
/// assembly over data that type already carries. There is no new model here.
/// </para>
/// </summary>
public interface IRenderFailureReportFormatter
{
    /// <summary>
    /// Builds the exact failure text the renderer would have emitted for this row.
    ///
    /// <para>
    /// <b>Why this must be the renderer's own emit path, and not something the orchestrator reformats:</b>
    /// fixing a render bug changes which rows fail, and a duplicated formatter would drift silently —
    /// it would start lying about exactly what the fix did, which is the one thing this exists to prove.
    /// </para>
    ///
    /// <para>
    /// Contains no absolute path and no decoded text (no-body-content rule).
    /// </para>
    /// </summary>
    string FormatReport(RenderFailureReportInput input);
}
