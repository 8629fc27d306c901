namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// One key/value pair from a lockdown diagnostics dump. Used by
/// <c>dump_wireless_lockdown</c> (see
/// <see cref="WirelessLockdownDump"/>) and any future debug
/// surfaces. Separate type from <see
/// cref="Devices.Contracts.Models.DeviceDictionaryEntry"/>
/// because the dictionary form shuttles a synthetic
/// <c>domain</c> field that diagnostics don't need.
/// </summary>
public sealed record DiagnosticEntry(string Key, string Value);
