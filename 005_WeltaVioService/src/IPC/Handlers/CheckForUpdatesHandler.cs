/*
 * Runs an update poll on demand and turns its outcome into the client's response. The notifier's
 * poll result supplies the error or the release details. The update configuration supplies the
 * check time, and the channel detector supplies the channel. All of this runs inside
 * HandlerInvoker.RunAsync under the handler's name.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Forces an immediate update check and returns the fresh availability verdict.
/// </summary>
internal static class CheckForUpdatesHandler
{
    /// <summary>
    /// Polls immediately, bypassing the frequency cap. The response carries the
    /// detected channel, and <c>UpdateAvailable</c> reflects whether the poll
    /// reported an available version.
    /// </summary>
    public static Task<IResult> Handle(
        CheckForUpdatesRequest request,
        UpdateNotifier updateNotifier,
        IChannelDetector channelDetector,
        UpdateConfiguration updateConfig,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync<CheckForUpdatesResponse>(
            logger,
            nameof(CheckForUpdatesHandler),
            async () =>
            {
                var result = await updateNotifier.PollNowAsync(force: true, cancellationToken).ConfigureAwait(false);

                // Read only after the poll has been awaited; when it is still null, the current
                // UTC time stands in, so CheckedAtUtc is never empty.
                var checkedAt = updateConfig.LastCheckUtc
                                ?? DateTime.UtcNow;

                // Any non-blank error wins over the version fields. The response then reports
                // failure and no available update, but still carries the detected channel.
                if (!string.IsNullOrWhiteSpace(result.Error))
                {
                    return new CheckForUpdatesResponse
                    {
                        Success = false,
                        ErrorMessage = result.Error,
                        Channel = channelDetector.Detect(),
                        UpdateAvailable = false,
                        CheckedAtUtc = checkedAt
                    };
                }

                var availableVersion = result.AvailableVersion;
                // Availability is just a non-blank version string, with no comparison to the
                // installed version. For example, "2.1.0" gives true, while null or whitespace
                // gives false.
                return new CheckForUpdatesResponse
                {
                    Success = true,
                    Channel = channelDetector.Detect(),
                    UpdateAvailable = !string.IsNullOrWhiteSpace(availableVersion),
                    AvailableVersion = availableVersion,
                    AvailableDisplayVersion = result.DisplayVersion,
                    ReleaseNotesUrl = result.ReleaseNotesUrl,
                    InstallUri = result.InstallUri,
                    CheckedAtUtc = checkedAt
                };
            },
            cancellationToken);
    }
}
