// STAND-IN for the iOS device library (Netimobiledevice), which no registry serves. It holds only
// the namespaces, types and members that WeltaVio's parts 001 and 005 call, written from those
// callers. No real device is ever contacted.
//
// With the environment variable WeltaVio_STANDIN_DEVICES unset, no device is present: usbmux lists
// nothing and every lockdown connection fails with ConnectionFailedException, as for an absent
// device. When it names a folder, each subfolder <UDID>/ holding a device.json is a device attached
// over USB:
//   { "Paired": false, "PasscodeRequired": false,
//     "Lockdown": { "DeviceName": "...", "ProductType": "iPhone14,2", "ProductVersion": "17.5",
//                   "com.apple.mobile.wireless_lockdown": { "EnableWifiConnections": false } },
//     "Apps": [ { "CFBundleIdentifier": "com.apple.MobileSMS", "Container": "..." } ] }
// and <UDID>/files/<Domain>/<relative path> are the files a backup of it holds.
// What happens during a backup can be described too: "TransferDelayMs" (time each file takes),
// "DeclinePasscode": true (the user declines the passcode prompt), "DiskFullAfterFiles": n (the
// backup drive fills after n files) and "DropAfterFiles": n (the cable drops after n files, once:
// the key is removed as the device comes back).
// Pairing, unpairing and lockdown writes are saved back into device.json.
using System.Text.Json;
using System.Text.Json.Nodes;
using Netimobiledevice.Plist;

namespace Netimobiledevice;

internal sealed class StandInDevice
{
    public const string FolderVariable = "WeltaVio_STANDIN_DEVICES";
    private const string DescriptionFile = "device.json";
    private static readonly object Gate = new();

    private StandInDevice(string udid, string directory, int deviceId)
    {
        Udid = udid;
        Directory = directory;
        DeviceId = deviceId;
    }

    public string Udid { get; }
    public string Directory { get; }
    public int DeviceId { get; }
    public string FilesDirectory => Path.Combine(Directory, "files");

    /// <summary>Every described device, ordered by UDID; empty when the setting is unset.</summary>
    public static IReadOnlyList<StandInDevice> All()
    {
        var root = Environment.GetEnvironmentVariable(FolderVariable);
        if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
            return [];
        return System.IO.Directory.GetDirectories(root)
            .Where(d => File.Exists(Path.Combine(d, DescriptionFile)))
            .Order(StringComparer.Ordinal)
            .Select(d => new StandInDevice(Path.GetFileName(d), d, DeviceIdOf(Path.GetFileName(d))))
            .ToArray();
    }

    public static StandInDevice? Find(string? udid) =>
        All().FirstOrDefault(d => string.Equals(d.Udid, udid, StringComparison.OrdinalIgnoreCase));

    /// <summary>A usbmux device id that stays the same for one UDID across listings.</summary>
    private static int DeviceIdOf(string udid)
    {
        var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(udid));
        return (BitConverter.ToInt32(hash) & 0x7FFF) + 1;
    }

    public bool IsPresent => File.Exists(Path.Combine(Directory, DescriptionFile));

    public bool Paired => Read(d => d["Paired"]?.GetValue<bool>() ?? false);

    public bool PasscodeRequired => Read(d => d["PasscodeRequired"]?.GetValue<bool>() ?? false);

    public void SetPaired(bool paired) => Update(d => d["Paired"] = paired);

    /// <summary>A number the description gives for <paramref name="key"/>, or null.</summary>
    public int? Setting(string key) => Read(d => d[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : (int?)null);

    public bool DeclinesPasscode => Read(d => d["DeclinePasscode"]?.GetValue<bool>() ?? false);

    public void RemoveSetting(string key) => Update(d => d.Remove(key));

    /// <summary>A lockdown value: a global key when <paramref name="domain"/> is null, the whole
    /// domain when <paramref name="key"/> is null.</summary>
    public PropertyNode? GetLockdownValue(string? domain, string? key) => Read(d =>
    {
        JsonNode? node = d["Lockdown"];
        if (!string.IsNullOrEmpty(domain))
            node = node?[domain];
        if (!string.IsNullOrEmpty(key))
            node = node is JsonObject ? node[key] : null;
        if (node is null)
            return domain is null && key == "UniqueDeviceID" ? new StringNode(Udid) : null;
        return ToNode(node);
    });

    public void SetLockdownValue(string domain, string key, PropertyNode value) => Update(d =>
    {
        var lockdown = d["Lockdown"] as JsonObject ?? (JsonObject)(d["Lockdown"] = new JsonObject())!;
        var target = lockdown;
        if (!string.IsNullOrEmpty(domain))
            target = lockdown[domain] as JsonObject ?? (JsonObject)(lockdown[domain] = new JsonObject())!;
        target[key] = ToJson(value);
    });

    public ArrayNode Apps() => Read(d => d["Apps"] is JsonArray apps ? (ArrayNode)ToNode(apps) : new ArrayNode());

    private T Read<T>(Func<JsonObject, T> read)
    {
        lock (Gate)
            return read(Load());
    }

    private void Update(Action<JsonObject> change)
    {
        lock (Gate)
        {
            var description = Load();
            change(description);
            AtomicWrite(Path.Combine(Directory, DescriptionFile),
                JsonSerializer.SerializeToUtf8Bytes(description, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private JsonObject Load()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllBytes(Path.Combine(Directory, DescriptionFile))) as JsonObject
                   ?? throw new InvalidDataException("device.json is not an object");
        }
        catch (FileNotFoundException)
        {
            // The folder was removed: the device has gone away.
            throw new Lockdown.ConnectionFailedException();
        }
    }

    internal static void AtomicWrite(string path, byte[] bytes)
    {
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    private static PropertyNode ToNode(JsonNode node) => node switch
    {
        JsonObject o => o.Aggregate(new DictionaryNode(), (dict, kv) =>
        {
            if (kv.Value is not null) dict.Add(kv.Key, ToNode(kv.Value));
            return dict;
        }),
        JsonArray a => a.Where(v => v is not null).Aggregate(new ArrayNode(), (array, v) =>
        {
            array.Add(ToNode(v!));
            return array;
        }),
        JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => new BooleanNode(v.GetValue<bool>()),
        JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.TryGetValue<long>(out var l)
            ? new IntegerNode(l)
            : new RealNode(v.GetValue<double>()),
        _ => new StringNode(node.GetValue<string>()),
    };

    private static JsonNode ToJson(PropertyNode node) => node switch
    {
        StringNode s => JsonValue.Create(s.Value),
        BooleanNode b => JsonValue.Create(b.Value),
        IntegerNode i => JsonValue.Create(i.Value),
        RealNode r => JsonValue.Create(r.Value),
        DictionaryNode d => new JsonObject(d.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)ToJson(kv.Value)))),
        ArrayNode a => new JsonArray(a.Select(v => (JsonNode?)ToJson(v)).ToArray()),
        _ => throw new NotSupportedException($"{node.GetType().Name} cannot be stored in device.json"),
    };
}
