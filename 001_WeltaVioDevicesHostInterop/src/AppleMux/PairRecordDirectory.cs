using System;
using System.Linq;
using Netimobiledevice.Backup;
using Netimobiledevice.Plist;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// Pair records and the system BUID, kept in a lockdown directory laid out the way usbmuxd
/// keeps it: one "udid.plist" per device beside SystemConfiguration.plist.
/// </summary>
public sealed class PairRecordDirectory
{
    private const string SystemConfigurationFile = "SystemConfiguration.plist";

    private readonly string _directory;

    public PairRecordDirectory(string directory)
    {
        _directory = directory;
    }

    // A 24-digit UDID without a dash gets one after the eighth digit, so one device is one
    // file whether its UDID arrives bare or canonical.
    public static string CanonicalUdid(string udid) => udid.Length == 24 && !udid.Contains('-')
        ? $"{udid[..8]}-{udid[8..]}"
        : udid;

    /// <summary>
    /// The SystemBUID from SystemConfiguration.plist; when absent, a new upper-case GUID is
    /// generated and written there.
    /// </summary>
    public string ReadOrCreateBuid()
    {
        var configurationPath = Path.Combine(_directory, SystemConfigurationFile);
        if (File.Exists(configurationPath))
        {
            var configuration = PropertyList.LoadFromByteArray(File.ReadAllBytes(configurationPath));
            if (configuration.AsDictionaryNode().TryGetValue("SystemBUID", out var buid))
            {
                // An existing SystemBUID is returned as stored, without changing its case.
                return ((PropertyNode<string>)buid.AsStringNode()).Value;
            }
        }
        // Nothing is written when a BUID is already found, so the identity stays stable across
        // runs.
        var generated = Guid.NewGuid().ToString().ToUpperInvariant();
        Directory.CreateDirectory(_directory);
        AtomicFile.WriteAllBytes(configurationPath, PropertyList.SaveAsByteArray(
            new DictionaryNode { { "SystemBUID", new StringNode(generated) } },
            PlistFormat.Xml));
        return generated;
    }

    /// <summary>
    /// The stored record read verbatim from disk, or null when there is none.
    /// </summary>
    public byte[]? Read(string recordId)
    {
        var info = new FileInfo(PathFor(recordId));
        // A record is read only through a regular file; a symlink at the record path yields null.
        if (!info.Exists || info.LinkTarget is not null)
        {
            // A symlink counts as no record.
            return null;
        }
        return File.ReadAllBytes(info.FullName);
    }

    public void Save(string recordId, byte[] record)
    {
        var path = PathFor(recordId);
        Directory.CreateDirectory(_directory);
        // The directory is created first because the lockdown directory may not exist on a fresh
        // machine.
        AtomicFile.WriteAllBytes(path, record);
    }

    public void Delete(string recordId)
    {
        // Deleting a record that does not exist is not an error, since File.Delete ignores a
        // missing file.
        File.Delete(PathFor(recordId));
    }

    /// <summary>
    /// Record ids are UDIDs: at most 64 hex digits and dashes, so an id can never point outside
    /// this directory. Anything else fails loudly at the caller.
    /// </summary>
    private string PathFor(string recordId)
    {
        bool UdidCharacter(char c) => char.IsAsciiHexDigit(c) || c == '-';
        // Validation runs before canonicalisation. The 64-character limit applies to the raw id,
        // and a 24-digit id can reach 25 characters once the dash is added.
        if (recordId.Length is > 64 or 0 || !recordId.All(UdidCharacter))
        {
            throw new ArgumentException($"Not a device UDID: '{recordId}'", nameof(recordId));
        }
        // For example, a 24-digit id with no dash maps to the same file as the same id with a dash
        // after its eighth digit.
        return Path.Combine(_directory, CanonicalUdid(recordId) + ".plist");
    }

    public static string DefaultDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Apple", "Lockdown");
}
