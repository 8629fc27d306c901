/*
 * Exposes the caller's current entitlement state as a single authorized GET endpoint. Its handler
 * copies the entitlement service's properties into a response object, and that work is wrapped in
 * HandlerInvoker.RunAsync together with the logger and the handler's name.
 */
using Microsoft.AspNetCore.Mvc;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.Extensions;

public static class EntitlementReadEndpoints
{
    /// <summary>
    /// Returns the same app so route mapping can be chained. The Produces metadata documents a 200
    /// with GetEntitlementResponse and problem results for 401 and 500.
    /// </summary>
    public static WebApplication MapEntitlementEndpoints(this WebApplication app)
    {
        app.MapGet("/api/entitlements/current", GetCurrentEntitlement)
            .RequireAuthorization()
            .WithName("GetCurrentEntitlement")
            .Produces<GetEntitlementResponse>(200)
            .ProducesProblem(401)
            .ProducesProblem(500);

        return app;
    }

    public static Task<IResult> GetCurrentEntitlement(
        IEntitlementService entitlements,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // ActivationScheme is the one field read from static environment state rather than from
        // the injected entitlement service.
        return HandlerInvoker.RunAsync(logger, nameof(GetCurrentEntitlement), () =>
            Task.FromResult(new GetEntitlementResponse
            {
                Success = true,
                ActiveSubscription = entitlements.ActiveSubscription,
                Cadence = entitlements.Cadence,
                FullHistoryEnabled = entitlements.FullHistoryEnabled,
                RedactionEnabled = entitlements.RedactionEnabled,
                MessageWindowDays = entitlements.MessageWindowDays,
                ExportWindowDays = entitlements.ExportWindowDays,
                LepUnlocked = entitlements.LepUnlocked,
                BillingNeedsAttention = entitlements.BillingNeedsAttention,
                ActivationScheme = Shared.Environment.EnvironmentalTruth.ActivationScheme
            }), cancellationToken);
    }
}
