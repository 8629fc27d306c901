using System.Collections.Generic;

namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// Complete audit of one device's <c>com.apple.mobile.wireless_lockdown</c>
/// surface on a desktop. Mirrors the Python reference's
/// <c>dump_wireless_lockdown</c> output exactly — both the per-domain
/// entries (three domains) and the two single-key reads.
/// </summary>
public sealed record WirelessLockdownDump(
    string DeviceName,
    string OsVersion,
    IReadOnlyList<DiagnosticEntry> DomainEntries,
    IReadOnlyList<DiagnosticEntry> SingleValues,
    string? Error = null)
{
    /// <summary>
    /// Reached depends only on Error being null. The entry lists may be empty even when Reached is
    /// true.
    /// </summary>
    public bool Reached => Error is null;
}
