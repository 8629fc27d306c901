using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Diagnostics;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The page's service registrations, made by <c>Program.cs</c> (and by the client's tests, which replace the
/// HTTP client and the token store after it).
/// </summary>
public static class ClientServiceRegistration
{
    /// <summary>Registers the page's services; <paramref name="baseAddress"/> is the page's origin.</summary>
    public static IServiceCollection AddClientServices(this IServiceCollection services, Uri baseAddress)
    {
        services.AddScoped(_ => new HttpClient { BaseAddress = baseAddress });
        // In-memory token store, one per session.
        services.AddScoped(sp => new InMemoryTokenStore(sp.GetRequiredService<HttpClient>()));
        // Active device is per-session state, threaded through every device-scoped call.
        services.AddScoped<IActiveDeviceProvider>(_ => new ActiveDeviceProvider());
        // The multi-device roster.
        services.AddScoped(_ => new DeviceRoster());
        // Replies go out through JS interop, so the receiver is usable only after the shell has installed
        // weltavioShellInterop.
        services.AddScoped(sp =>
        {
            // The inbound-command receiver posts its replies to the shell through JS interop.
            var js = sp.GetRequiredService<IJSRuntime>();
            return new ShellCommandReceiver(
                sp.GetRequiredService<IActiveDeviceProvider>(),
                message => js.InvokeVoidAsync("weltavioShellInterop.postToShell", message).AsTask(),
                sp.GetRequiredService<INotificationService>(),
                () => sp.GetRequiredService<ShellRestartRegistrationRelay>().ConfirmRegisteredAsync(),
                sp.GetRequiredService<ISectionNavigator>());
        });
        // Re-sends this browser's registration to the shell after a restart.
        services.AddScoped(sp => new ShellRestartRegistrationRelay(
            sp.GetRequiredService<IUpdateEventSource>(),
            sp.GetRequiredService<ISettingsClient>(),
            sp.GetRequiredService<IJSRuntime>()));
        services.AddScoped(sp => new ShellSelectionNotifier(
            sp.GetRequiredService<IActiveDeviceProvider>(),
            sp.GetRequiredService<IJSRuntime>()));
        // Transport and service client share the scoped token store and active device, so both see the
        // same session.
        services.AddScoped(sp => new WebRpcTransport(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));
        services.AddScoped(sp => new WebServiceClient(
            sp.GetRequiredService<WebRpcTransport>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));

        // Service availability, fed by the event hub's connection state.
        services.AddScoped(_ => new ServiceAvailability());
        // The hub reads the current token on every connect and reauthenticates through the store, so
        // tokens are never cached here.
        services.AddScoped(sp =>
        {
            var tokenStore = sp.GetRequiredService<InMemoryTokenStore>();
            var hub = new WebEventHubClient(
                baseAddress,
                () => Task.FromResult(tokenStore.CurrentToken),
                tokenStore.ReauthenticateAsync);
            var availability = sp.GetRequiredService<ServiceAvailability>();
            // Each hub connection flip is translated into an availability state; Connecting is only
            // reported by the retry path.
            hub.ConnectionStateChanged += connected =>
                availability.Report(connected ? ConnectionState.Connected : ConnectionState.Disconnected);
            return hub;
        });

        // Decides which exceptions are known-benign UI noise; anything unrecognised is treated as a real fault.
        services.AddScoped<IBenignExceptionClassifier>(_ => new BenignExceptionClassifier());

        // Client error channel: reports UI faults to the service through the transport.
        services.AddScoped<IClientErrorLog>(sp => new HttpClientErrorLog(
            sp.GetRequiredService<WebRpcTransport>()));

        // Session restore (theme preference, active device) from browser storage.
        services.AddScoped<IWebSessionPersistence>(sp => new WebSessionPersistence(
            sp.GetRequiredService<IJSRuntime>(),
            sp.GetRequiredService<IThemeToggleService>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));

        services.AddWebAppMessageRendering();
        services.AddNavigationServices();
        // Merged capability fragments, loaded once.
        services.AddSingleton(_ => CapabilityFragmentLoader.LoadMerged());
        return services;
    }
}
