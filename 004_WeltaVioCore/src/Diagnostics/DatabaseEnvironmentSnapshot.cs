using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// A frozen view of the database setup: how each PRAGMA was declared against
/// what SQLite reports back, what transaction shape writes travel in, the
/// effective query plans, and the host the write load ran on.
/// </summary>
public sealed record DatabaseEnvironmentSnapshot
{
    public IReadOnlyList<PragmaReading> Pragmas { get; init; }

    public IReadOnlyList<TransactionShape> Transactions { get; init; }

    public IReadOnlyList<QueryPlanReading> QueryPlans { get; init; }

    public int ProcessorCount { get; init; }

    public long TotalMemoryMb { get; init; }

    public string StorageMedia { get; init; }

    public bool StorageRootIsRedirected { get; init; }

    public PackageIdentityReading PackageIdentity { get; init; }

    public WriteVirtualizationReading WriteVirtualization { get; init; }

    public IReadOnlyList<WriteVirtualizationReading> KnownRootProbes { get; init; }

    /// <summary>Builds an empty snapshot, for code paths that have nothing to report.</summary>
    public DatabaseEnvironmentSnapshot()
    {
        // Lists start empty rather than null, so a reader can enumerate an empty snapshot without
        // null checks.
        Pragmas = Array.Empty<PragmaReading>();
        Transactions = Array.Empty<TransactionShape>();
        QueryPlans = Array.Empty<QueryPlanReading>();
        // Uses the same "unknown" text as WriteVirtualizationReading.Unknown.
        StorageMedia = "unknown";
        PackageIdentity = PackageIdentityReading.Unknown;
        // Has no path shape, and Location falls back to ResolvedRoot.
        WriteVirtualization = new WriteVirtualizationReading("unknown", null);
        // An empty probe list means no candidate roots were probed. It is distinct from probes
        // that answered NotApplicable.
        KnownRootProbes = Array.Empty<WriteVirtualizationReading>();
    }
}
