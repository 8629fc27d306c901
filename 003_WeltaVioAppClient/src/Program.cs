using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.JSInterop;
using WeltaVio.App.Client;
using WeltaVio.App.Client.Services;

// Host setup; the base address is kept so the HTTP client and the event hub resolve against the
// same origin.
var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");
var baseAddress = new Uri(builder.HostEnvironment.BaseAddress);
builder.Services.AddClientServices(baseAddress);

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
