using Claunia.PropertyList;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Devices;

/// <summary>
/// File-system adapter for <see cref="IBackupInfoPlistReader"/>. Reads
/// <c>{backupDirectory}/Info.plist</c> via Claunia.PropertyList and projects the three identity keys
/// Apple writes there: Device Name, Product Type, and Product Version (e.g. "18.1.1").
/// </summary>
public sealed class BackupInfoPlistReader : IBackupInfoPlistReader
{
    private const string DeviceNameKey = "Device Name";
    private const string ProductTypeKey = "Product Type";
    private const string ProductVersionKey = "Product Version";
    private const string InfoPlistFileName = "Info.plist";

    private readonly ILogger<BackupInfoPlistReader> _log;

    public BackupInfoPlistReader(ILogger<BackupInfoPlistReader> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, a root that is not a dictionary, or a plist
    /// without any of the three keys.
    /// </summary>
    public BackupDeviceIdentity? TryRead(string backupDirectory)
    {
        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            return null;
        }

        string infoPlistPath = Path.Combine(backupDirectory, InfoPlistFileName);
        if (!File.Exists(infoPlistPath))
        {
            return null;
        }

        try
        {
            // Binary, XML and ASCII plists are all accepted by the parser; any root other than a
            // dictionary has no identity keys.
            if (PropertyListParser.Parse(infoPlistPath) is not NSDictionary dict)
            {
                return null;
            }

            string? deviceName = ReadString(dict, DeviceNameKey);
            string? productType = ReadString(dict, ProductTypeKey);
            string? productVersion = ReadString(dict, ProductVersionKey);

            // Nothing back-fillable at all — treat as no identity rather than an all-null record.
            if (deviceName is null && productType is null && productVersion is null)
            {
                return null;
            }

            return new BackupDeviceIdentity(deviceName, productType, productVersion);
        }
        catch (Exception ex)
        {
            // Missing/truncated/malformed plist: debug-log and skip, never fatal.
            _log.LogDebug(ex, "Info.plist backfill: could not parse '{Path}' ({Error})", infoPlistPath, ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Blank strings and values of other plist types count as absent, so they cannot overwrite a
    /// stored field.
    /// </summary>
    private static string? ReadString(NSDictionary dict, string key)
    {
        return dict.TryGetValue(key, out NSObject? value) && value is NSString text && !string.IsNullOrWhiteSpace(text.Content)
            ? text.Content
            : null;
    }
}
