/*
 * Bundles an export's output path, its render failures and the number of messages attempted.
 */
namespace WeltaVio.Core.Diagnostics;

public sealed record ExportResult(
    string OutputPath,
    IReadOnlyList<RenderFailure> Failures,
    int TotalMessagesAttempted);
