using Netimobiledevice.Plist;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.HostInterop.AppleMux;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The host's pair records as Apple's lockdown directory (<c>%ProgramData%\Apple\Lockdown</c>)
/// holds them: one <c>UDID.plist</c> per paired device, naming its Wi-Fi MAC. A machine without
/// that directory has no pair record.
/// </summary>
internal sealed class WindowsPairRecordAuthority : IPairRecordAuthority
{
    private const string SystemConfigurationFile = "SystemConfiguration.plist";

    private readonly string _directory;

    public WindowsPairRecordAuthority() : this(PairRecordDirectory.DefaultDirectory) { }

    internal WindowsPairRecordAuthority(string directory) => _directory = directory;

    public IReadOnlyList<PairedDevice> GetPairedDevices()
    {
        if (!Directory.Exists(_directory))
            return [];
        var records = new PairRecordDirectory(_directory);
        var paired = new List<PairedDevice>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.plist"))
        {
            var udid = Path.GetFileNameWithoutExtension(file);
            if (string.Equals(Path.GetFileName(file), SystemConfigurationFile, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var record = records.Read(udid);
                if (record is null)
                    continue;
                var mac = PropertyList.LoadFromByteArray(record).AsDictionaryNode()
                    .TryGetValue("WiFiMACAddress", out var node) && node is StringNode s ? s.Value : string.Empty;
                paired.Add(new PairedDevice(udid, mac));
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidCastException or IOException
                                           or UnauthorizedAccessException or InvalidOperationException)
            {
                // A record that is not a device's, or cannot be read, names no paired device.
            }
        }
        return paired;
    }

    public bool IsPaired(string udid)
    {
        if (string.IsNullOrEmpty(udid) || !Directory.Exists(_directory))
            return false;
        try
        {
            return new PairRecordDirectory(_directory).Read(udid) is not null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
