/*
 * Holds one sweep's unoptimized and actual byte totals, stub count, savings and per-domain
 * breakdown.
 */
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components;

internal sealed record StorageSweepResult(
    long UnoptimizedBytes,
    long ActualBytes,
    int SweepFilesStubbed,
    long SweepBytesSaved,
    IReadOnlyDictionary<string, DomainSavings> DomainBreakdown
);
