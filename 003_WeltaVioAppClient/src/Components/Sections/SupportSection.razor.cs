using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.IPC;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;

namespace WeltaVio.App.Client.Components.Sections;

/// <summary>The Support section: help for something that has already gone wrong (Settings → Support).
///
/// A bug report can now carry proof, so the page leads with the account-free email ask and then walks the two steps a
/// report takes: save a support bundle, email the address.</summary>
public partial class SupportSection : ComponentBase
{
    // Troubleshooting links: the quick fixes the website keeps current, so an aggrieved subscriber gets to
    // them in the app before reporting. Only pages that exist today.
    private static readonly SupportTopic[] Topics =
    [
        new("Phone not showing up?", "phone-not-showing-up"),
    ];

    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    private IEntitlementService? _entitlement;
    private string? _serviceVersion;
    private UpdateChannel? _channel;
    private int _deviceCount;
    private GetAppleAvailabilityResponse? _detection;
    private string? _bundlePath;
    private bool _saveBusy;
    private bool _emailGuarded;
    private string? _emailStatus;

    // Parked on the bundle heading when the reader chooses "Something else?": that reader's problem needs the
    // bundle too, so after the page's jump to Other they land where the bundle explainer is, focused and in reach of a
    // screen reader. Set on the heading in the markup.
    private ElementReference _bundleHeading;

    // The mail client gets up to this long to take focus before the controls unlock: some clients return focus to the
    // page moments after the mailto: resolves, which would let a double-click land on a second message window. A second
    // click inside the window is a no-op, so nothing reaches the browser until this elapses.
    private static readonly TimeSpan EmailGuard = TimeSpan.FromSeconds(5);

    // The email button is also blocked while a support bundle is being saved.
    private bool EmailBlocked => _emailGuarded || _saveBusy;

    // The website's Support host carries the troubleshooting pages.
    private static string SupportSite => WeltaVio.Core.Constants.WeltavioUrls.Resolve().Support;

    // Recomputed on every render: the values it carries are each observed asynchronously, and a late answer must reach
    // the reader without a manual refresh. A fresh install whose entitlement snapshot has not loaded yet says neither
    // tier nor cadence rather than guessing.
    private string MailtoUri => SupportMailto.BuildUri(new SupportContext(
        SupportMailto.AppVersion(),
        _serviceVersion,
        _channel,
        _entitlement?.SnapshotLoaded == true ? _entitlement.Tier : null,
        _entitlement?.SnapshotLoaded == true ? _entitlement.Cadence : null,
        _deviceCount,
        _detection));

    protected override async Task OnInitializedAsync()
    {
        // The service lookups are optional, so the page still renders in hosts that leave a client
        // unregistered. A missing service simply leaves its field in the mailto empty.
        _entitlement = ServiceProvider.GetService(typeof(IEntitlementService)) as IEntitlementService;
        if (ServiceProvider.GetService(typeof(ISettingsClient)) is ISettingsClient settings)
        {
            try
            {
                // Both calls share one try block. If the version call fails, the channel is never
                // requested, and both stay null.
                _serviceVersion = await settings.GetServiceVersionAsync();
                _channel = (await settings.GetUpdateStatusAsync()).Channel;
            }
            catch (Exception)
            {
                // Best-effort orientation for the message; the message is useful without either line.
            }
        }

        // This runs after the settings queries, so the first render waits for them and for both
        // diagnostic queries.
        await RefreshDiagnosticsAsync();
    }

    /// <summary>Reruns the two diagnostic queries the signature carries, each guarded like its sibling: an engine that
    /// cannot be reached must not take the page down. Called on load and again whenever the email links are hovered or
    /// focused, because a Support visit is often exactly where detection was (re)run.</summary>
    private async Task RefreshDiagnosticsAsync()
    {
        if (ServiceProvider.GetService(typeof(IDeviceClient)) is IDeviceClient devices)
        {
            // A failed query leaves the previous count in place, so a later refresh that fails
            // never resets a value that an earlier refresh found.
            try { _deviceCount = (await devices.ListDevicesAsync(CancellationToken.None)).Count; }
            catch (Exception) { }
        }

        if (ServiceProvider.GetService(typeof(IAppleAvailabilityClient)) is IAppleAvailabilityClient availability)
        {
            try { _detection = await availability.GetHealthAsync(CancellationToken.None); }
            catch (Exception) { }
        }
    }

    private void OnBundleSaved(string path) => _bundlePath = path;

    private void OnSaveBusyChanged(bool busy)
    {
        _saveBusy = busy;

        // A fresh request answers in a new location; keeping the old path showing would point step 2 at a file that may
        // no longer say what it used to.
        if (busy)
        {
            // Only the start of a save clears the path. If a save fails, step 2 stays without a
            // bundle until OnSaved reports a new path.
            _bundlePath = null;
        }
    }

    private async Task FocusBundleStepsAsync() => await _bundleHeading.FocusAsync();

    private async Task OnEmailClickAsync()
    {
        // The aria-disabled attribute alone does not stop clicks, so this check is what actually
        // blocks them.
        if (EmailBlocked)
        {
            return;
        }

        // The guard is set before any await, so a second click that arrives while the posts are in
        // flight sees EmailBlocked and returns without posting again.
        _emailGuarded = true;
        _emailStatus = _bundlePath is null
            ? "Opening a new email. It can take a few seconds to appear."
            : "Opening a new email and the bundle's folder. They can take a few seconds to appear.";

        try
        {
            // The mailto is read at click time, so the message carries whatever diagnostics and
            // entitlement values have arrived by now, not those from the first render.
            await Js.InvokeVoidAsync("weltavioShellInterop.postToShell", $"app.support.email:{MailtoUri}");
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException)
        {
            // A failed controller post means the click affordance did not get through (for example the WebView host is
            // absent); the reader's other route is the plain address, which the status line repeats.
            _emailStatus = "The email could not be opened. Write to support@weltavio.com.";
        }

        if (_bundlePath is not null)
        {
            try
            {
                await Js.InvokeVoidAsync("weltavioShellInterop.postToShell", $"app.support.reveal:{_bundlePath}");
            }
            catch (Exception ex) when (ex is JSException or InvalidOperationException)
            {
                // When both posts fail, this message replaces the email failure text, so only the
                // folder failure is shown until the guard elapses.
                _emailStatus = "The folder could not be opened. The bundle's path is shown in step 1.";
            }
        }

        // The spinner and the "Opening" status have to render before the delay starts; without
        // this call they would stay hidden for the whole wait.
        StateHasChanged();
        // Task.Delay with a TimeProvider uses an injected provider when one is registered, so the
        // five-second guard can be driven without real waiting; otherwise it falls back to the
        // system clock.
        await Task.Delay(EmailGuard, ServiceProvider.GetService(typeof(TimeProvider)) as TimeProvider ?? TimeProvider.System);
        _emailGuarded = false;
        // After the guard, the status turns into a fallback hint. When a bundle was saved, the
        // hint names only the file name, for example "support-bundle-x.zip", not the full path.
        _emailStatus = _bundlePath is null
            ? "If no email opened, write to support@weltavio.com."
            : $"If no email opened, write to support@weltavio.com and attach {Path.GetFileName(_bundlePath)}.";
    }

    private sealed record SupportTopic(string Title, string Slug);
}
