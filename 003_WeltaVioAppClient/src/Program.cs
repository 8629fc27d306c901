using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.JSInterop;
using WeltaVio.App.Client;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Diagnostics;

// Host setup; the base address is kept so the HTTP client and the event hub resolve against the
// same origin.
var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");
var baseAddress = new Uri(builder.HostEnvironment.BaseAddress);
builder.Services.AddScoped(_ => new HttpClient { BaseAddress = baseAddress });
// In-memory token store, one per session.
builder.Services.AddScoped(sp => new InMemoryTokenStore(sp.GetRequiredService<HttpClient>()));
// Active device is per-session state, threaded through every device-scoped call.
builder.Services.AddScoped<IActiveDeviceProvider>(_ => new ActiveDeviceProvider());
// The multi-device roster.
builder.Services.AddScoped(_ => new DeviceRoster());
// Replies go out through JS interop, so the receiver is usable only after the shell has installed
// weltavioShellInterop.
builder.Services.AddScoped(sp =>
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
builder.Services.AddScoped(sp => new ShellRestartRegistrationRelay(
    sp.GetRequiredService<IUpdateEventSource>(),
    sp.GetRequiredService<ISettingsClient>(),
    sp.GetRequiredService<IJSRuntime>()));
builder.Services.AddScoped(sp => new ShellSelectionNotifier(
    sp.GetRequiredService<IActiveDeviceProvider>(),
    sp.GetRequiredService<IJSRuntime>()));
// Transport and service client share the scoped token store and active device, so both see the
// same session.
builder.Services.AddScoped(sp => new WebRpcTransport(
    sp.GetRequiredService<HttpClient>(),
    sp.GetRequiredService<InMemoryTokenStore>(),
    sp.GetRequiredService<IActiveDeviceProvider>()));
builder.Services.AddScoped(sp => new WebServiceClient(
    sp.GetRequiredService<WebRpcTransport>(),
    sp.GetRequiredService<InMemoryTokenStore>(),
    sp.GetRequiredService<IActiveDeviceProvider>()));

// Service availability, fed by the event hub's connection state.
builder.Services.AddScoped(_ => new ServiceAvailability());
// The hub reads the current token on every connect and reauthenticates through the store, so
// tokens are never cached here.
builder.Services.AddScoped(sp =>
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
builder.Services.AddScoped<IBenignExceptionClassifier>(_ => new BenignExceptionClassifier());

// Client error channel: reports UI faults to the service through the transport.
builder.Services.AddScoped<IClientErrorLog>(sp => new HttpClientErrorLog(
    sp.GetRequiredService<WebRpcTransport>()));

// Session restore (theme preference, active device) from browser storage.
builder.Services.AddScoped<IWebSessionPersistence>(sp => new WebSessionPersistence(
    sp.GetRequiredService<IJSRuntime>(),
    sp.GetRequiredService<IThemeToggleService>(),
    sp.GetRequiredService<IActiveDeviceProvider>()));

builder.Services.AddWebAppMessageRendering();
builder.Services.AddNavigationServices();
// Merged capability fragments, loaded once.
builder.Services.AddSingleton(_ => CapabilityFragmentLoader.LoadMerged());

// Buffer the shell-bootstrap token, wire the parent-command receiver, then host.
var host = builder.Build();
var jsRuntime = host.Services.GetRequiredService<IJSRuntime>();
// The bootstrap token must be stored before any service that reads the token store is first used.
var bootstrapToken = await jsRuntime.InvokeAsync<string>("weltavioReadBootstrapToken");
host.Services.GetRequiredService<InMemoryTokenStore>().Initialize(bootstrapToken);
var shellCommands = host.Services.GetRequiredService<ShellCommandReceiver>();
// Registering the receiver hands the shell a reference to this scoped instance; commands before
// this point have nowhere to land.
try {
    await jsRuntime.InvokeVoidAsync(
        "weltavioShellInterop.setReceiver",
        DotNetObjectReference.Create(shellCommands));
} catch (JSException) {
    // Absent in plain browser dev; startup continues.
}
// Restore the session before the host runs.
try {
    // OperationCanceledException still propagates and aborts startup; every other restore failure
    // is swallowed.
    await host.Services.GetRequiredService<IWebSessionPersistence>().RestoreAsync();
} catch (Exception ex) when (ex is not OperationCanceledException) {
    // Restore is best-effort by design — don't block host startup.
}
// Readiness is announced only after session restore and selection notification are in place, so
// the shell's first commands see restored state.
host.Services.GetRequiredService<ShellSelectionNotifier>().Start();
await ShellReadinessNotifier.AnnounceReadyAsync(jsRuntime);
// Start the restart relay before the host runs.
await host.Services.GetRequiredService<ShellRestartRegistrationRelay>().StartAsync();
// Runs until the app is torn down; anything after this line never executes during the session.
await host.RunAsync();
