using System.Windows;
using Serilog;
using WeltaVio.App.Client.Shell;
using WeltaVio.App.Shell.Placement;
using WeltaVio.App.Shell.Startup;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell;

/// <summary>
/// A navigation that a handler may veto by setting Cancel for the given Uri.
/// </summary>
interface INavigationCancellation
{
    string Uri { get; }
    bool Cancel { get; set; }
}

/// <summary>
/// The shell's start: the log, the single-instance gate (a second launch hands its activation URI
/// to the running shell over the activation pipe and exits), then the window at its restored
/// placement.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstance;
    private NamedPipeActivationForwarder? _forwarder;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration().WriteTo.File(ShellLogFile.Resolve()).CreateLogger();

        _singleInstance = new Mutex(true, WebView2ShellHost.SingleInstanceMutexName, out var createdNew);
        _forwarder = new NamedPipeActivationForwarder(
            WebView2ShellHost.ActivationPipeName,
            (exception, message) => Log.Warning(exception, "[Shell] {Message}", message));
        var window = new MainWindow();
        // URIs arrive on the pipe listener's thread; the window handles them on its own.
        var decision = await ActivationStartup.DecideAsync(
            createdNew,
            e.Args.FirstOrDefault(),
            _forwarder,
            uri => window.Dispatcher.InvokeAsync(() => window.HandleActivation(uri)));
        if (decision.Role == StartupRole.Forwarder)
        {
            Shutdown();
            return;
        }

        await window.PlaceAsync(new ShellWindowBoundsStore(WeltaVioPaths.SharedFile("service.config.json"), new AtomicFileWriter()));
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _forwarder?.Dispose();
        _singleInstance?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
