namespace WeltaVio.App.Shell.TitleBar;

/// <summary>
/// Indexed-device summary behind the native title-bar chip. Selection is
/// identified by device UDID; the raw UDID is used only to set a native
/// preference.
/// </summary>
public interface IShellDeviceStatusSource
{
    event Action<ShellDeviceStatus>? StatusChanged;

    /// <summary>Auto-selection / durable targeted convergence (native bootstrap only).</summary>
    event Action<string>? SelectionResolved;

    /// <summary>
    /// Native-only convergence resync: service-restart recovery may
    /// republish selected-device identity without changing the UDID or
    /// SelectionResolved contract.
    /// </summary>
    event Action? ConvergenceCheckRequested;

    ShellDeviceStatus Current { get; }

    /// <summary>
    /// Takes a raw UDID, which is used only to set the native preference.
    /// </summary>
    void SelectDevice(string deviceUdid);

    void Start();

    void Stop();
}
