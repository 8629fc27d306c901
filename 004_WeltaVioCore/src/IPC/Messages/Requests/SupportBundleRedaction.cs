namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>Which personal-data classes a support bundle redacts.</summary>
public enum SupportBundleRedaction
{
    /// <summary>
    /// Each value names one class of personal data to strip; a bundle may request several.
    /// </summary>
    Phone = 0,
    Email = 1,
    UserFolder = 2,
    UserName = 3,
    DeviceName = 4,
    DeviceId = 5,
    IpAddress = 6,
    ContactName = 7
}
