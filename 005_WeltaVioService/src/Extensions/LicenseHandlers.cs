using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Licensing;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Handler endpoints for the GUI's license-redemption flow.
///
/// <para>
/// <c>RedeemLicense</c>: GUI user pasted an activation token; the service
/// redeems it through <see cref="LicenseRefreshTimer"/> and returns
/// success/failure. On success, shows a success toast. On failure, shows
/// an error toast with the redeem error message.
/// </para>
/// </summary>
internal static class LicenseHandlers
{
    /// <summary>
    /// These titles appear on every toast from this class; the failure title is shared by all three
    /// error codes.
    /// </summary>
    private const string SuccessTitle = "WeltaVio Complete Activated";
    private const string FailureTitle = "WeltaVio Activation Failed";

    public static Task<IResult> RedeemLicense(
        RedeemLicenseRequest request,
        LicenseRefreshTimer licenseRefreshTimer,
        INotificationService notificationService,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(RedeemLicense), async () =>
        {
            // 1. Empty / whitespace token can never succeed — short-circuit
            //    before any redemption attempt.
            if (string.IsNullOrWhiteSpace(request.Token))
            {
                // The toast is awaited before returning, so the response waits for the
                // notification call; the helper swallows its failures.
                await ShowFailureToastAsync(notificationService, "Activation token is empty.", cancellationToken);
                return new RedeemLicenseResponse
                {
                    Success = false,
                    ErrorCode = "EMPTY_TOKEN",
                    ErrorMessage = "Activation token is empty.",
                };
            }

            // 2. Wrap redemption so the GUI dialog gets a structured
            //    response either way.
            try
            {
                // A false return means the token was rejected; only a thrown exception reaches the
                // INTERNAL_ERROR branch.
                var success = await licenseRefreshTimer.RedeemAsync(request.Token, cancellationToken);

                if (success)
                {
                    await ShowSuccessToastAsync(notificationService, cancellationToken);
                    return new RedeemLicenseResponse { Success = true };
                }

                // Redemption returned false: report a generic failure to the user.
                var msg = "Activation token could not be redeemed. It may be expired, already used, or the service is offline.";
                await ShowFailureToastAsync(notificationService, msg, cancellationToken);
                return new RedeemLicenseResponse
                {
                    Success = false,
                    ErrorCode = "REDEMPTION_FAILED",
                    ErrorMessage = msg,
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into an INTERNAL_ERROR response, so
                // the generic catch below never handles a cancelled request.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "License redemption threw");
                // The exception message goes straight to both the toast and the response, so the
                // user sees the same text the dialog reports.
                await ShowFailureToastAsync(notificationService, ex.Message, cancellationToken);
                return new RedeemLicenseResponse
                {
                    Success = false,
                    ErrorCode = "INTERNAL_ERROR",
                    ErrorMessage = ex.Message,
                };
            }
        }, cancellationToken);

    // ----- toast helpers (failures never fail the response) -----

    private static async Task ShowSuccessToastAsync(INotificationService notificationService, CancellationToken cancellationToken)
    {
        // The catch has no filter, so any exception, including a cancellation from the token, is
        // swallowed here and the caller still returns Success = true.
        try
        {
            await notificationService.SendInfoNotificationAsync(
                SuccessTitle,
                "Enjoy your full message history.",
                NotificationMode.AllPriority,
                cancellationToken,
                null);
        }
        catch
        {
            // Don't propagate and don't fail the redemption response.
        }
    }

    private static async Task ShowFailureToastAsync(INotificationService notificationService, string message, CancellationToken cancellationToken)
    {
        // The catch has no filter, so a cancellation during the toast is swallowed too and the
        // structured failure response is still returned.
        try
        {
            // Failures use NotificationMode.Errors while success uses
            // NotificationMode.AllPriority, so the two toasts pass different modes.
            await notificationService.SendErrorNotificationAsync(
                FailureTitle,
                message,
                NotificationMode.Errors,
                cancellationToken,
                null);
        }
        catch
        {
            // The user value here is the GUI dialog state, not the toast — don't propagate.
        }
    }
}
