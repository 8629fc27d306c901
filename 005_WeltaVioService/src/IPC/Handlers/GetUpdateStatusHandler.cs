using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Supplies the shell with the pending-update fields: the targeted channel,
/// whether a newer release is pending, and the display version, release notes
/// and install location of that release.
/// </summary>
/// <remarks>
/// Reads the projection cached by the last poll rather than polling, so the
/// response is immediate. <c>UpdateAvailable</c> is a strict version
/// comparison against the installed version, never an inequality.
/// </remarks>
internal static class GetUpdateStatusHandler
{
    public static Task<IResult> Handle(
        GetUpdateStatusRequest request,
        UpdateConfiguration updateConfig,
        IChannelDetector channelDetector,
        IInstalledVersionProvider versionProvider,
        UpdateNotifier updateNotifier,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync<GetUpdateStatusResponse>(
            logger,
            nameof(GetUpdateStatusHandler),
            () =>
            {
                var channel = channelDetector.Detect();
                // The pending version comes from persisted config, so it survives a restart even
                // when no poll has run since.
                var available = updateConfig.LastNotifiedVersion;
                // Example: 2.4.0 against installed 2.3.9 is pending; 2.3.9 against 2.4.0, or equal
                // versions, are not.
                var pending = !string.IsNullOrWhiteSpace(available)
                              && IsNewerThanInstalled(available, versionProvider.GetInstalledVersion());
                var projection = updateNotifier.LastProjection;
                // The details are shown only when the cached projection describes this same
                // version, so a stale projection cannot attach old notes or an old install
                // location to a newer version.
                bool readinessMatches = pending
                                        && projection is not null
                                        && string.Equals(
                                            projection.Version,
                                            available,
                                            StringComparison.Ordinal);
                var response = new GetUpdateStatusResponse
                {
                    Success = true,
                    Channel = channel,
                    UpdateAvailable = pending,
                    AvailableVersion = pending ? available : null,
                    AvailableDisplayVersion = readinessMatches ? projection!.DisplayVersion : null,
                    ReleaseNotesUrl = readinessMatches ? projection!.ReleaseNotesUrl : null,
                    InstallUri = readinessMatches ? projection!.InstallUri : null,
                    LastCheckUtc = updateConfig.LastCheckUtc,
                    DeferUntilUtc = updateConfig.DeferUntilUtc
                };
                return Task.FromResult(response);
            },
            cancellationToken);
    }

    /// <summary>
    /// True only when <paramref name="available"/> is a strictly higher
    /// version than <paramref name="installed"/>. An unparseable value on
    /// either side reports not-newer.
    /// </summary>
    private static bool IsNewerThanInstalled(string available, string installed)
        => Version.TryParse(available, out var availableVersion)
           && Version.TryParse(installed, out var installedVersion)
           && availableVersion > installedVersion;
}
