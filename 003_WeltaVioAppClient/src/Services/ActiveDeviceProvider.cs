namespace WeltaVio.App.Client.Services;

/// <summary>Per-session active device (one per page scope).</summary>
public sealed class ActiveDeviceProvider : IActiveDeviceProvider
{
    public string? CurrentUdid { get; private set; }

    public bool HasExplicitSelection { get; private set; }

    /// <summary>The device whose chat list the page last finished loading.</summary>
    public string? AppliedUdid { get; private set; }

    public event EventHandler? ActiveDeviceChanged;

    public void SetActiveDevice(string udid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        HasExplicitSelection = true;
        // Re-selecting the active device changes nothing, so no reload is triggered.
        if (string.Equals(CurrentUdid, udid, StringComparison.Ordinal))
        {
            return;
        }

        CurrentUdid = udid;
        ActiveDeviceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void MarkApplied(string? udid) => AppliedUdid = udid;

    /// <summary>Restores the session's device before the page starts: no event, and not an explicit choice.</summary>
    internal void Restore(string udid)
    {
        if (CurrentUdid is null && !string.IsNullOrWhiteSpace(udid))
        {
            CurrentUdid = udid;
        }
    }
}
