using WeltaVio.Devices.Contracts.Inspection;

namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// The complete, final result of one user-invoked pairing test's identity phase (the
/// test's module-level record): what a fresh <see cref="IDeviceInspector.ReadAsync"/> reported,
/// pre-rendered to display strings so the UI computes no rendering and an untrusted
/// client can consume this contract without referencing this library's own <see
/// cref="DeviceConnectionSnapshot"/>.
/// </summary>
public sealed record DeviceIdentityReport(
    string DeviceName,
    string OsVersion,
    string IsPaired,
    string PairRecordValidated,
    string? Error = null)
{
    /// <summary>Whether the identity read itself succeeded (a diagnostic reach failure,
    /// never downgraded to a usable snapshot).</summary>
    public bool Reached => Error is null;
}
