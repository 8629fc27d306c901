namespace WeltaVio.App.Client.Services;

/// <summary>Apple device support on the host, as the device banner shows it; <see cref="Unknown"/> until measured.</summary>
public enum AppleSupportState
{
    Unknown,
    Present,
    NotInstalled,
    DriverMissing,
    ServiceStopped,
}
