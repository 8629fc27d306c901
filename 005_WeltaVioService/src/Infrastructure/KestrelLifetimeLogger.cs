using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Logs when the server starts listening (with the addresses it bound) and when it stops.</summary>
public sealed class KestrelLifetimeLogger(
    IHostApplicationLifetime lifetime,
    IServer server,
    KestrelPortHolder portHolder,
    ILogger<KestrelLifetimeLogger> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        lifetime.ApplicationStarted.Register(() =>
        {
            var addresses = server.Features.Get<IServerAddressesFeature>()?.Addresses;
            logger.LogInformation("Listening on {Addresses} (configured port {Port})",
                addresses is { Count: > 0 } ? string.Join(", ", addresses) : "(no addresses)", portHolder.Port);
        });
        lifetime.ApplicationStopping.Register(() => logger.LogInformation("Stopping; port {Port} is being released", portHolder.Port));
        lifetime.ApplicationStopped.Register(() => logger.LogInformation("Stopped"));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
