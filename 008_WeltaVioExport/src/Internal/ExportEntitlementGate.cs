/*
 * Asks an export entitlement whether an operation may proceed, logs the result, and turns a
 * refusal into an ExportNotAllowedException. One check is judged against a specific request. The
 * other asks whether any export is allowed, for operations that have no request yet. Returning
 * normally means allowed, so callers must await the check before starting the work. Each log entry
 * names the entitlement's runtime type so the deciding implementation is visible.
 */
using WeltaVio.Core.Interfaces.Export;
using WeltaVio.Core.Models.Export;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Export.Internal;

internal sealed class ExportEntitlementGate
{
    private readonly IExportEntitlement _entitlement;
    private readonly ILogger _logger;

    internal ExportEntitlementGate(IExportEntitlement entitlement, ILogger logger)
    {
        _entitlement = entitlement;
        _logger = logger;
    }

    /// <summary>
    /// The operation string is only a label for the logs and the exception message. Chat and
    /// Template are read with ?. so logging cannot fail on a request missing them.
    /// </summary>
    internal async Task EnsureExportAllowedAsync(
        ExportRequest request,
        string operation,
        CancellationToken cancellationToken)
    {
        if (await _entitlement.IsExportAllowedAsync(request, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogDebug(
                "Export entitlement check passed: operation={Operation}, chat={Chat}, template={Template}, entitlement={Entitlement}",
                operation,
                request.Chat?.DisplayName,
                request.Template?.GetType().Name,
                _entitlement.GetType().Name);
            return;
        }

        // Logs the denial at warning level before throwing, so a caller that catches the exception
        // still leaves a trace.
        _logger.LogWarning(
            "Export entitlement check DENIED: operation={Operation}, chat={Chat}, template={Template}, entitlement={Entitlement}",
            operation,
            request.Chat?.DisplayName,
            request.Template?.GetType().Name,
            _entitlement.GetType().Name);
        throw new ExportNotAllowedException(
            $"Export operation '{operation}' is not permitted by the current entitlement ({_entitlement.GetType().Name}).");
    }

    internal async Task EnsureAnyExportAllowedAsync(
        string operation,
        CancellationToken cancellationToken)
    {
        if (await _entitlement.IsAnyExportAllowedAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogDebug(
                "Export entitlement check passed: operation={Operation}, entitlement={Entitlement}",
                operation,
                _entitlement.GetType().Name);
            return;
        }

        _logger.LogWarning(
            "Export entitlement check DENIED: operation={Operation}, entitlement={Entitlement}",
            operation,
            _entitlement.GetType().Name);
        throw new ExportNotAllowedException(
            $"Operation '{operation}' is not permitted by the current entitlement ({_entitlement.GetType().Name}).");
    }
}
