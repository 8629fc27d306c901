/*
 * Keeps device records in memory, keyed case-insensitively by UDID, and loads them once from a
 * JSON file when the store is built. Reads are served from memory only. Each change updates the
 * dictionary and rewrites the whole file under one lock. RecordsChanged is then raised outside the
 * lock, except for UpsertSilent. Read and write errors are logged and swallowed: a bad file starts
 * an empty set, and a failed save leaves memory ahead of disk. A private class maps each
 * DeviceRecord to its on-disk shape, where the UDID is the object key, not a field.
 */
namespace WeltaVio.Devices.HostInterop.DeviceState;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// <c>IDeviceRecordStore</c>: the device cache persisted as a JSON file at the path supplied by the
/// injected <see cref="IDeviceRecordStorePathProvider"/>, keyed by UDID (trust slot, bonjour name,
/// last IP, device facts).
/// </summary>
internal sealed class JsonDeviceRecordStore : IDeviceRecordStore
{
  /// <summary>
  /// Null properties are left out of the file, and a missing key reads back as null.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private readonly string _path;
  private readonly ILogger<JsonDeviceRecordStore> _log;
  /// <summary>
  /// Guards both the dictionary and the file write; every access to _byUdid takes this lock.
  /// </summary>
  private readonly object _gate = new();
  /// <summary>
  /// Built with an OrdinalIgnoreCase comparer in Load, so "ABC" and "abc" address the same record.
  /// </summary>
  private readonly Dictionary<string, DeviceRecord> _byUdid;

  public JsonDeviceRecordStore(
    IDeviceRecordStorePathProvider pathProvider,
    ILogger<JsonDeviceRecordStore> log)
  {
    ArgumentNullException.ThrowIfNull(pathProvider);
    _log = log ?? throw new ArgumentNullException(nameof(log));
    _path = pathProvider.GetRecordStorePath();
    // Reads the file synchronously while the store is being constructed.
    _byUdid = Load(_path, _log);
  }

  public event EventHandler? RecordsChanged;

  public DeviceRecord? TryGet(string udid)
  {
    if (string.IsNullOrEmpty(udid))
      return null;
    lock (_gate)
      return _byUdid.TryGetValue(udid, out var record) ? record : null;
  }

  public IReadOnlyList<DeviceRecord> GetAll()
  {
    lock (_gate)
      return _byUdid.Values.ToArray();
  }

  public void Upsert(DeviceRecord record) => UpsertCore(record, raise: true);

  /// <summary>
  /// Stores and saves exactly like Upsert but raises no RecordsChanged.
  /// </summary>
  public void UpsertSilent(DeviceRecord record) => UpsertCore(record, raise: false);

  private void UpsertCore(DeviceRecord record, bool raise)
  {
    ArgumentNullException.ThrowIfNull(record);
    ArgumentException.ThrowIfNullOrEmpty(record.Udid);
    lock (_gate)
    {
      // Replaces the whole record; the last writer wins.
      _byUdid[record.Udid] = record;
      // Saving inside the lock makes concurrent changes reach the file in the same order they
      // reached memory.
      Save();
    }
    // Raised after the lock is released, so handlers that call back into the store cannot deadlock
    // on _gate.
    if (raise)
      RaiseRecordsChanged();
  }

  /// <summary>
  /// Persist one device's trust slot. <see cref="DeviceRecord.LastVerifiedUtc"/> is cleared alongside:
  /// the recorded proof described the previous trust state. No-op for an unknown UDID.
  /// </summary>
  public void SetTrust(string udid, TrustState trust)
  {
    if (string.IsNullOrEmpty(udid))
      return;
    lock (_gate)
    {
      if (!_byUdid.TryGetValue(udid, out var record))
        return;
      // The with-copy keeps every other field. A record with Trust A and a verification time
      // becomes Trust B with LastVerifiedUtc null.
      _byUdid[udid] = record with { Trust = trust, LastVerifiedUtc = null };
      Save();
    }
    // Raised even when the new trust equals the old one; an unknown UDID returns earlier and
    // raises nothing.
    RaiseRecordsChanged();
  }

  public bool Remove(string udid)
  {
    if (string.IsNullOrEmpty(udid))
      return false;
    var removed = false;
    lock (_gate)
    {
      removed = _byUdid.Remove(udid);
      if (removed)
        Save();
    }
    if (removed)
      RaiseRecordsChanged();
    return removed;
  }

  public int Clear()
  {
    int count;
    lock (_gate)
    {
      count = _byUdid.Count;
      // On an empty store this returns 0 with no save and no event.
      if (count > 0)
      {
        _byUdid.Clear();
        Save();
      }
    }
    if (count > 0)
      RaiseRecordsChanged();
    return count;
  }

  private void RaiseRecordsChanged() => RecordsChanged?.Invoke(this, EventArgs.Empty);

  private static Dictionary<string, DeviceRecord> Load(string path, ILogger log)
  {
    // The deserialized dictionary uses ordinal keys, so two file keys that differ only by case
    // collapse here and the later one wins.
    var byUdid = new Dictionary<string, DeviceRecord>(StringComparer.OrdinalIgnoreCase);
    try
    {
      // A missing file yields an empty set without a warning.
      if (!File.Exists(path))
        return byUdid;
      var json = File.ReadAllText(path);
      var persisted = JsonSerializer.Deserialize<Dictionary<string, PersistedRecord>>(json, JsonOptions);
      // A file whose content is the JSON literal null deserializes to null.
      if (persisted is null)
        return byUdid;
      foreach (var (udid, record) in persisted)
      {
        // Entries with an empty key or a null value are skipped.
        if (!string.IsNullOrEmpty(udid) && record is not null)
          byUdid[udid] = record.ToRecord(udid);
      }
    }
    catch (Exception e)
    {
      // The unreadable file stays on disk until the next change, when Save replaces it with the
      // in-memory set.
      log.LogWarning(e, "device-records: could not read '{Path}' ({Error}); starting with an empty record set", path, e.GetType().Name);
    }
    return byUdid;
  }

  /// <summary>
  /// Every caller holds _gate, and each call serializes the entire dictionary.
  /// </summary>
  private void Save()
  {
    try
    {
      var dir = Path.GetDirectoryName(_path);
      // A bare file name has no directory part, so nothing is created.
      if (!string.IsNullOrEmpty(dir))
        Directory.CreateDirectory(dir);
      var persisted = _byUdid.ToDictionary(
        kv => kv.Key,
        kv => PersistedRecord.FromRecord(kv.Value));
      File.WriteAllText(_path, JsonSerializer.Serialize(persisted, JsonOptions));
    }
    catch (Exception e)
    {
      // The in-memory change stands and the caller still raises its event.
      _log.LogWarning(e, "device-records: could not persist to '{Path}' ({Error})", _path, e.GetType().Name);
    }
  }

  /// <summary>
  /// On-disk shape, keyed by udid in the enclosing object.
  /// </summary>
  private sealed class PersistedRecord
  {
    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a C# property keeps the file
    /// format.
    /// </summary>
    [JsonPropertyName("bonjourName")] public string? BonjourName { get; set; }
    [JsonPropertyName("lastIp")] public string? LastIp { get; set; }
    /// <summary>
    /// No enum converter is configured, so enum values are written as numbers.
    /// </summary>
    [JsonPropertyName("trust")] public TrustState Trust { get; set; }
    [JsonPropertyName("deviceName")] public string? DeviceName { get; set; }
    [JsonPropertyName("deviceModel")] public string? DeviceModel { get; set; }
    [JsonPropertyName("productVersion")] public string? ProductVersion { get; set; }
    [JsonPropertyName("wifiSyncEnabledAtUtc")] public DateTime? WifiSyncEnabledAtUtc { get; set; }
    [JsonPropertyName("lastResolvedUtc")] public DateTime? LastResolvedUtc { get; set; }
    [JsonPropertyName("lastVerifiedUtc")] public DateTime? LastVerifiedUtc { get; set; }
    [JsonPropertyName("lastPresentUtc")] public DateTime? LastPresentUtc { get; set; }
    [JsonPropertyName("lastWifiReachableUtc")] public DateTime? LastWifiReachableUtc { get; set; }
    [JsonPropertyName("wifiTrustStaleSinceUtc")] public DateTime? WifiTrustStaleSinceUtc { get; set; }
    /// <summary>
    /// Non-nullable values are always written; WhenWritingNull skips only nulls, and a missing key
    /// reads as 0 or false.
    /// </summary>
    [JsonPropertyName("wifiVersionExchangeFinCount")] public int WifiVersionExchangeFinCount { get; set; }
    [JsonPropertyName("wifiVersionExchangeUnsupportedSinceUtc")] public DateTime? WifiVersionExchangeUnsupportedSinceUtc { get; set; }
    [JsonPropertyName("wifiBackupTransport")] public WifiBackupTransport WifiBackupTransport { get; set; }
    [JsonPropertyName("wifiVersionExchangeCapable")] public bool WifiVersionExchangeCapable { get; set; }

    /// <summary>
    /// The UDID comes from the enclosing object's key.
    /// </summary>
    public DeviceRecord ToRecord(string udid) => new()
    {
      Udid = udid,
      BonjourName = BonjourName,
      LastIp = LastIp,
      Trust = Trust,
      DeviceName = DeviceName,
      DeviceModel = DeviceModel,
      ProductVersion = ProductVersion,
      WifiSyncEnabledAtUtc = WifiSyncEnabledAtUtc,
      LastResolvedUtc = LastResolvedUtc,
      LastVerifiedUtc = LastVerifiedUtc,
      LastPresentUtc = LastPresentUtc,
      LastWifiReachableUtc = LastWifiReachableUtc,
      WifiTrustStaleSinceUtc = WifiTrustStaleSinceUtc,
      WifiVersionExchangeFinCount = WifiVersionExchangeFinCount,
      WifiVersionExchangeUnsupportedSinceUtc = WifiVersionExchangeUnsupportedSinceUtc,
      WifiBackupTransport = WifiBackupTransport,
      WifiVersionExchangeCapable = WifiVersionExchangeCapable,
    };

    /// <summary>
    /// Udid is left out here because Save stores it as the dictionary key.
    /// </summary>
    public static PersistedRecord FromRecord(DeviceRecord record) => new()
    {
      BonjourName = record.BonjourName,
      LastIp = record.LastIp,
      Trust = record.Trust,
      DeviceName = record.DeviceName,
      DeviceModel = record.DeviceModel,
      ProductVersion = record.ProductVersion,
      WifiSyncEnabledAtUtc = record.WifiSyncEnabledAtUtc,
      LastResolvedUtc = record.LastResolvedUtc,
      LastVerifiedUtc = record.LastVerifiedUtc,
      LastPresentUtc = record.LastPresentUtc,
      LastWifiReachableUtc = record.LastWifiReachableUtc,
      WifiTrustStaleSinceUtc = record.WifiTrustStaleSinceUtc,
      WifiVersionExchangeFinCount = record.WifiVersionExchangeFinCount,
      WifiVersionExchangeUnsupportedSinceUtc = record.WifiVersionExchangeUnsupportedSinceUtc,
      WifiBackupTransport = record.WifiBackupTransport,
      WifiVersionExchangeCapable = record.WifiVersionExchangeCapable,
    };
  }
}
