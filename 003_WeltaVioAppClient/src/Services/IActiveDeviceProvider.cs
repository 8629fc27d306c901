namespace WeltaVio.App.Client.Services;

/// <summary>
/// The device this session is scoped to. Every device-scoped call reads <see cref="CurrentUdid"/>;
/// a change raises <see cref="ActiveDeviceChanged"/>.
/// </summary>
public interface IActiveDeviceProvider
{
    /// <summary>The active device, or null while none is chosen (the service has no default device).</summary>
    string? CurrentUdid { get; }

    /// <summary>True once the user (or the shell) chose a device, as opposed to a restored one.</summary>
    bool HasExplicitSelection { get; }

    event EventHandler? ActiveDeviceChanged;

    void SetActiveDevice(string udid);

    /// <summary>Records the device whose data the page now shows.</summary>
    void MarkApplied(string? udid);
}
