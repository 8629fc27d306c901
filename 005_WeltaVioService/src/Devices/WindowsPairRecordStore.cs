using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown.Pairing;
using Netimobiledevice.Plist;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.HostInterop.AppleMux;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Reads the host's lockdown pair records (<c>&lt;CommonApplicationData&gt;/Apple/Lockdown/&lt;UDID&gt;.plist</c>,
/// the folder Apple's usbmuxd keeps them in) and lists the Wi-Fi MAC each record names.
/// </summary>
public sealed class WindowsPairRecordStore : ComponentBase, IPairRecordStore
{
    private const string WifiMacKey = "WiFiMACAddress";
    private readonly string _directory = PairRecordDirectory.DefaultDirectory;

    public WindowsPairRecordStore(ILogger<WindowsPairRecordStore> logger)
        : base(logger, "PairRecords")
    {
    }

    public IReadOnlyList<PairedDeviceMac> GetPairedDeviceMacs()
    {
        if (!Directory.Exists(_directory))
            return [];

        var result = new List<PairedDeviceMac>();
        foreach (var path in Directory.EnumerateFiles(_directory, "*.plist"))
        {
            try
            {
                // SystemConfiguration.plist and other non-record files hold no Wi-Fi MAC.
                if (PropertyList.LoadFromByteArray(File.ReadAllBytes(path)) is DictionaryNode record
                    && record.TryGetValue(WifiMacKey, out var mac) && mac is StringNode { Value: { Length: > 0 } value })
                {
                    result.Add(new PairedDeviceMac(Path.GetFileNameWithoutExtension(path), value));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException)
            {
                LogDebug("Pair record {Path} skipped: {Error}", path, ex.Message);
            }
        }
        return result;
    }
}
