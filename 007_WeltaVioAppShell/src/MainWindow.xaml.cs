using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Serilog;
using Shared.Environment;
using WeltaVio.App.Client.Shell;
using WeltaVio.App.Shell.Placement;
using WeltaVio.App.Shell.Startup;
using WeltaVio.App.Shell.TitleBar;

namespace WeltaVio.App.Shell;

/// <summary>
/// The shell window: WebView2 on the service's <c>/app-assets/</c> behind the startup overlay, and
/// the unified title bar. It joins the startup navigator, the navigation guard, the page bridge,
/// the device status and the activation dispatcher.
/// </summary>
public partial class MainWindow : Window, IShellStartupSurface, IShellNavigationTarget
{
    /// <summary>The page side of the bridge, which the client calls when present.</summary>
    private const string InteropScript = """
        window.weltavioShellInterop = {
            postToShell: message => window.chrome.webview.postMessage(message),
            setReceiver: receiver => window.chrome.webview.addEventListener('message', e => receiver.invokeMethodAsync('Receive', e.data))
        };
        """;

    private readonly ShellStartupNavigator _navigator;
    private readonly ShellUiThreadPoster _poster;
    private readonly ActivationDispatcher _activation;
    private readonly ServicePollingDeviceStatusSource _statusSource;
    private readonly ShellTitleBarViewModel _titleBar;
    private readonly ShellSelectionAnnouncer _announcer;
    private readonly ShellSectionLinkHolder _sectionLink;
    private readonly ShellHelpMenuActions _help;
    private readonly ShellAppEventReceiver _receiver;
    private WebView2ShellHost? _guard;
    private INavigationCancellation? _starting;
    private ShellWindowPersistence? _persistence;

    public MainWindow()
    {
        InitializeComponent();
        _navigator = new ShellStartupNavigator(this);
        _poster = new ShellUiThreadPoster(Dispatcher.CheckAccess, a => Dispatcher.BeginInvoke(a), command => WebView.CoreWebView2?.PostWebMessageAsString(command));
        _activation = new ActivationDispatcher(
            new LoopbackActivationRedeemClient(),
            EnvironmentalTruth.ActivationScheme,
            () => _navigator.HasSucceeded,
            message => Dispatcher.InvokeAsync(() => MessageBox.Show(this, message, "WeltaVio", MessageBoxButton.OK, MessageBoxImage.Warning)),
            reportRejected: error => Log.Warning("[Shell] Activation link rejected: {Error}.", error));
        _statusSource = new ServicePollingDeviceStatusSource(new LoopbackReadApiTransport());
        _titleBar = new ShellTitleBarViewModel(_statusSource, uiContext: SynchronizationContext.Current);
        _announcer = ShellSelectionAnnouncer.WireTo(_statusSource, udid => _poster.Post($"{ShellAppCommands.SelectDevice}:{udid}"));
        _sectionLink = new ShellSectionLinkHolder(_poster.Post);
        _help = new ShellHelpMenuActions(() => _titleBar.Version, _poster.Post);
        _receiver = new ShellAppEventReceiver(
            onDeviceSelected: udid =>
            {
                _statusSource.SelectDevice(udid);
                _announcer.AdoptSpaSelection(udid);
            },
            onAppReady: () =>
            {
                _announcer.AppReady();
                _sectionLink.AppReady();
            },
            onExitRequested: Close,
            onInstallLaunchRequested: uri =>
            {
                if (InstallLaunchPolicy.ResolveInstallTarget(uri) is not { } target || !ShellExecute(target))
                    _poster.Post(ShellAppCommands.InstallLaunchFailed);
            },
            onRestartRegistrationRequested: () =>
            {
                if (ShellRestartRegistration.Register())
                    _poster.Post(ShellAppCommands.RestartRegistered);
            },
            onRevealSupportBundleRequested: path =>
            {
                if (SupportBundleRevealPolicy.ResolveRevealTarget(path) is { } target)
                    ShellExecute("explorer.exe", $"/select,\"{target}\"");
            },
            onEmailSupportRequested: mailto =>
            {
                if (SupportBundleRevealPolicy.ResolveEmailTarget(mailto) is { } target)
                    ShellExecute(target);
            });

        _navigator.ServiceVersionVerified += _titleBar.ConfirmServiceVersion;
        _titleBar.MinimizeRequested += () => WindowState = WindowState.Minimized;
        _titleBar.MaximizeRestoreRequested += () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        _titleBar.CloseRequested += Close;
        _titleBar.DeviceSelected += _announcer.Resolve;
        TitleBarRow.DataContext = _titleBar;
        HelpMenu.SubmenuOpened += (_, _) => AboutItem.Header = _help.AboutText;
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>Applies the restored placement (or the screenshot-mode size) and saves later moves.</summary>
    internal async Task PlaceAsync(ShellWindowBoundsStore store)
    {
        if (await new ShellWindowRestorer(store, new MonitorWorkAreaProvider(), MinWidth, MinHeight).ResolveAsync() is { } bounds)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top, Width, Height) = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
            WindowState = bounds.Maximized ? WindowState.Maximized : WindowState.Normal;
        }

        if (ScreenshotModeWindowSize.ResolveFromEnvironment() is { } screenshot)
        {
            (Width, Height, WebView.ZoomFactor) = (screenshot.Width, screenshot.Height, screenshot.Zoom);
            WindowState = WindowState.Normal;
        }

        var persistence = _persistence = new ShellWindowPersistence(store, () => Dispatcher.Invoke(
            () => new ShellWindowPersistence.Capture(WindowState, Left, Top, Width, Height, RestoreBounds)));
        LocationChanged += (_, _) => persistence.RequestDebouncedSave();
        SizeChanged += (_, _) => persistence.RequestDebouncedSave();
        StateChanged += (_, _) => persistence.RequestDebouncedSave();
    }

    /// <summary>An activation URI for this shell: a toast's section link, else a licence activation link.</summary>
    internal void HandleActivation(string uri)
    {
        if (ToastActivationUri.TryResolveSection(uri, out var section))
            _sectionLink.Navigate(section);
        else
            _ = _activation.DispatchAsync(uri);

        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private async Task StartAsync()
    {
        await WebView.EnsureCoreWebView2Async();
        var core = WebView.CoreWebView2;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(InteropScript);
        core.NavigationStarting += (_, e) =>
        {
            _starting = new NavigationStart(e);
            _guard?.OnNavigationStarting(_starting.Uri);
            _starting = null;
        };
        core.NavigationCompleted += (_, e) =>
        {
            _announcer.NavigationCompleted(e.IsSuccess);
            _sectionLink.NavigationCompleted();
            _navigator.ReportNavigationCompleted(e.IsSuccess, e.WebErrorStatus.ToString());
        };
        core.WebMessageReceived += (_, e) => _receiver.Receive(e.TryGetWebMessageAsString());
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };

        await _navigator.RunAsync();
        if (_navigator.HasSucceeded)
        {
            _statusSource.Start();
            await _activation.FlushPendingAsync();
        }
    }

    void IShellStartupSurface.ShowWaiting() => ShowOverlay(ShellStartupNavigator.WaitingMessage, canRetry: false);

    void IShellStartupSurface.ShowFailure(string message) => ShowOverlay(message, canRetry: true);

    void IShellStartupSurface.ShowFatal(string message)
    {
        MessageBox.Show(this, message, "WeltaVio", MessageBoxButton.OK, MessageBoxImage.Error);
        Close();
    }

    void IShellStartupSurface.ShowContent()
    {
        Overlay.Visibility = Visibility.Collapsed;
        WebView.Visibility = Visibility.Visible;
    }

    void IShellStartupSurface.Navigate(string appOrigin)
    {
        _guard = new WebView2ShellHost(new PinnedOriginNavigationPolicy(new Uri(appOrigin)), this);
        WebView.CoreWebView2.Navigate(appOrigin.TrimEnd('/') + "/app-assets/");
    }

    /// <summary>A navigation away from the service's origin stays out of the window; a web or mail link opens outside.</summary>
    void IShellNavigationTarget.CancelNavigation(string targetUri)
    {
        if (_starting is not null)
            _starting.Cancel = true;
        OpenExternal(targetUri);
    }

    private void ShowOverlay(string message, bool canRetry)
    {
        OverlayText.Text = message;
        RetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        Overlay.Visibility = Visibility.Visible;
        // The web view draws above any WPF element over it, so it is hidden while the overlay shows.
        WebView.Visibility = Visibility.Hidden;
    }

    private static void OpenExternal(string uri)
    {
        if (ExternalLinkPolicy.ResolveSystemBrowserTarget(uri) is { } target)
            ShellExecute(target);
    }

    private static bool ShellExecute(string target, string arguments = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            Log.Warning(exception, "[Shell] Could not open {Target}.", target);
            return false;
        }
    }

    private void OnRetry(object sender, RoutedEventArgs e) => _navigator.RetryNow();

    private void OnIntegrityReport(object sender, RoutedEventArgs e) => _help.OpenIntegrityReport();

    private void OnThumbnailDiagnostics(object sender, RoutedEventArgs e) => _help.OpenThumbnailDiagnostics();

    private void OnChipClick(object sender, RoutedEventArgs e) => _titleBar.SelectDeviceCommand.Execute(((FrameworkElement)sender).DataContext);

    private void OnChipAreaSizeChanged(object sender, SizeChangedEventArgs e) => _titleBar.AvailableChipWidth = e.NewSize.Width;

    protected override void OnClosing(CancelEventArgs e)
    {
        // The last placement is saved before the window goes. Without the UI context the save's
        // awaits never queue back onto this blocked thread; its capture still runs here, first.
        var uiContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _persistence?.SaveNowAsync().GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(uiContext);
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _persistence?.Dispose();
        _navigator.Dispose();
        _statusSource.Dispose();
        _titleBar.Dispose();
        base.OnClosed(e);
    }

    /// <summary>WebView2's NavigationStarting arguments as the navigation guard's veto.</summary>
    private sealed class NavigationStart(CoreWebView2NavigationStartingEventArgs args) : INavigationCancellation
    {
        public string Uri => args.Uri;

        public bool Cancel
        {
            get => args.Cancel;
            set => args.Cancel = value;
        }
    }
}
