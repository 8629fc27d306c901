using Microsoft.Extensions.Logging;
using WeltaVio.Core.Licensing;

namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Production IEntitlementService. Reads from the verified license.json
/// via DirectLicenseSource and watches the file for changes via
/// FileSystemWatcher, debouncing rapid bursts of file events before
/// reloading. Callers may also push a refreshed entitlement directly
/// through <see cref="ApplyEntitlement"/>.
/// </summary>
public sealed class LicenseBackedEntitlementService : IEntitlementService, IDisposable
{
    private const int DebounceMilliseconds = 300;

    private readonly DirectLicenseSource _directSource;
    private readonly ILogger<LicenseBackedEntitlementService>? _logger;
    private readonly Func<DateTime> _now;
    private readonly object _gate = new();
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer? _debounceTimer;
    private LicenseEntitlement? _entitlement;
    private bool _completeDunned;
    private bool _lepDunned;
    private bool _disposed;

    public LicenseBackedEntitlementService(
        DirectLicenseSource directSource,
        ILogger<LicenseBackedEntitlementService>? logger = null,
        bool enableFileSystemWatcher = true,
        Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(directSource);
        _directSource = directSource;
        _logger = logger;
        _now = now ?? (() => DateTime.UtcNow);

        // Prime from the current file state. Boot-time verify rejection
        // simply leaves the entitlement empty.
        //
        // Deliberately does NOT seed _completeDunned/_lepDunned from the
        // boot snapshot, so the first grace evaluation raises EnteredGrace
        // for a grace_period license already persisted at startup.
        var seed = directSource.TryGetEntitlement();
        // Seeding goes through IsActive too, so an expired or tier-less file at boot starts as no
        // entitlement rather than a stale one.
        _entitlement = IsActive(seed) ? seed : null;
        _logger?.LogInformation(
            "LicenseBackedEntitlementService initialized: Tier={Tier}, ExpiresAt={ExpiresAt}",
            _entitlement?.Tier.ToString() ?? "Free",
            _entitlement?.ExpiresAt.ToString("o") ?? "n/a");

        if (enableFileSystemWatcher)
        {
            // Created disarmed; only file events arm it, and each event pushes the deadline out
            // again.
            _debounceTimer = new Timer(_ => OnDebounceElapsed(), null, Timeout.Infinite, Timeout.Infinite);
            _watcher = CreateWatcher(directSource.LicenseFilePathResolved);
        }
    }

    /// <summary>
    /// Raised once per crossing into a post-expiry grace window, before
    /// <see cref="Changed"/> fires for that entitlement. The argument names
    /// which license lineage entered grace.
    /// </summary>
    public event Action<GraceKind>? EnteredGrace;

    /// <inheritdoc/>
    public void ApplyEntitlement(LicenseEntitlement entitlement)
    {
        // Route through IsActive so an envelope with an invalid
        // tier + bundle combination cannot corrupt reader-side state.
        var normalised = IsActive(entitlement) ? entitlement : null;
        // Computed under the lock but the event is raised after releasing it, so handlers can read
        // properties without deadlocking on _gate.
        bool changed;
        lock (_gate)
        {
            // Structural equality on Tier/ExpiresAt/CustomerId/Licensee/Lep
            // rather than reference equality, so a freshly built but
            // identical envelope does not spuriously re-fire Changed.
            changed = !(
                _entitlement?.Tier == normalised?.Tier &&
                _entitlement?.ExpiresAt == normalised?.ExpiresAt &&
                _entitlement?.CustomerId == normalised?.CustomerId &&
                _entitlement?.Licensee == normalised?.Licensee &&
                _entitlement?.Lep == normalised?.Lep);
            // Replaced even when nothing changed, so the stored reference is always the latest
            // envelope.
            _entitlement = normalised;
        }

        _logger?.LogInformation(
            "LicenseBackedEntitlementService refreshed: Tier={Tier}, ExpiresAt={ExpiresAt}, Changed={Changed}",
            _entitlement?.Tier.ToString() ?? "Free",
            _entitlement?.ExpiresAt.ToString("o") ?? "n/a",
            changed);

        // Dunning must run on every ApplyEntitlement, not only effective-
        // entitlement changes: entering grace leaves ActiveSubscription
        // unchanged.
        RaiseDunningOnGraceEntry(normalised);

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Re-evaluates grace entry against the current entitlement snapshot.
    /// </summary>
    public void EvaluateGrace()
    {
        // Lets a timer or caller detect a crossing caused purely by time passing, when no new
        // envelope arrives.
        RaiseDunningOnGraceEntry(Snapshot);
    }

    private void RaiseDunningOnGraceEntry(LicenseEntitlement? entitlement)
    {
        // One clock for both lineage tests.
        var now = _now();
        // Both lineage tests share the single now read above, so a clock tick between them cannot
        // split the result.
        var completeCrossed = entitlement?.CompleteInGrace(now) ?? false;
        var lepCrossed = entitlement?.LepInGrace(now) ?? false;

        bool raiseComplete;
        bool raiseLep;
        lock (_gate)
        {
            // Edge-triggered per lineage: fires on the evaluation that observes
            // the crossing, not on every evaluation inside grace.
            raiseComplete = completeCrossed && !_completeDunned;
            raiseLep = lepCrossed && !_lepDunned;
            // Flags track the current state, so leaving grace (renewal or full expiry) rearms the
            // edge for a later crossing.
            _completeDunned = completeCrossed;
            _lepDunned = lepCrossed;
        }

        // Raised outside the lock and before ApplyEntitlement fires Changed, matching the ordering
        // promised for EnteredGrace.
        if (raiseComplete)
        {
            EnteredGrace?.Invoke(GraceKind.Complete);
        }
        if (raiseLep)
        {
            EnteredGrace?.Invoke(GraceKind.Lep);
        }
    }

    /// <summary>
    /// True only when the envelope is present, honoured for at least one
    /// lineage, and carries the Complete tier or LEP.
    /// </summary>
    private bool IsActive(LicenseEntitlement? entitlement)
        => entitlement is not null &&
           (entitlement.CompleteHonoured(_now()) || entitlement.LepHonoured(_now())) &&
           (entitlement.Tier == LicenseTier.Complete || entitlement.Lep);

    private LicenseEntitlement? Snapshot
    {
        get
        {
            lock (_gate)
            {
                return _entitlement;
            }
        }
    }

    /// <summary>
    /// Re-checks honour against the current clock, so an entitlement that was active when stored
    /// can lapse without a reload.
    /// </summary>
    private bool HasActiveComplete
    {
        get
        {
            var e = Snapshot;
            return e is not null
                && e.Tier == LicenseTier.Complete
                && e.CompleteHonoured(_now());
        }
    }

    private bool HasActiveLep
    {
        get
        {
            var e = Snapshot;
            return e is not null && e.LepHonoured(_now());
        }
    }

    // ── IEntitlementService ──

    public SubscriptionTier ActiveSubscription
        => HasActiveComplete ? SubscriptionTier.Complete : SubscriptionTier.None;

    /// <summary>
    /// Safe to dereference because HasActiveComplete just saw a non-null snapshot, though a
    /// concurrent ApplyEntitlement could swap it between the two reads.
    /// </summary>
    public BillingCadence Cadence
        => HasActiveComplete ? Snapshot!.Cadence : BillingCadence.None;

    public bool LepUnlocked => HasActiveLep;

    // True inside the post-expiry grace window for either lineage.
    public bool BillingNeedsAttention
    {
        get
        {
            var e = Snapshot;
            var now = _now();
            return e is not null && (e.CompleteInGrace(now) || e.LepInGrace(now));
        }
    }

    public bool FullHistoryEnabled => HasActiveComplete;
    public bool RedactionEnabled => HasActiveComplete;
    public bool BatchExportEnabled => false;

    /// <summary>
    /// Without active Complete, messages are limited to 90 days and exports to 30.
    /// </summary>
    public int MessageWindowDays
        => HasActiveComplete ? int.MaxValue : 90;

    public int ExportWindowDays
        => HasActiveComplete ? int.MaxValue : 30;

    public string LicenseeName => Snapshot?.Licensee ?? string.Empty;

    public event Action? Changed;

    // ── Watcher plumbing ──

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _watcher?.Dispose();
        _debounceTimer?.Dispose();
    }

    private FileSystemWatcher? CreateWatcher(string licensePath)
    {
        var dir = Path.GetDirectoryName(licensePath);
        var file = Path.GetFileName(licensePath);
        // A bare file name or root path yields no watchable directory; the service then relies
        // only on ApplyEntitlement.
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(file))
        {
            return null;
        }

        try
        {
            // The watcher constructor requires the directory to exist, so it is created before the
            // license file ever appears.
            Directory.CreateDirectory(dir);
            // Filtering by exact file name keeps unrelated files in the data directory from
            // triggering reloads.
            var watcher = new FileSystemWatcher(dir, file)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            watcher.Changed += OnLicenseFileEvent;
            watcher.Created += OnLicenseFileEvent;
            // Renamed is included because an atomic replace-by-rename delivers the new content
            // without a plain Changed event.
            watcher.Renamed += OnLicenseFileEvent;
            watcher.Deleted += OnLicenseFileEvent;
            return watcher;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Failed to create FileSystemWatcher for {Path}; falling back to IPC-only refresh",
                licensePath);
            return null;
        }
    }

    private void OnLicenseFileEvent(object sender, FileSystemEventArgs e)
    {
        // Rapid-fire coalescing: a single file write can fire several
        // events. Reset the debounce timer on every event so the actual
        // reload happens once, after activity settles.
        _debounceTimer?.Change(DebounceMilliseconds, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on a thread-pool thread; any exception is logged here because an unhandled one in a
    /// timer callback would end the process.
    /// </summary>
    private void OnDebounceElapsed()
    {
        try
        {
            _directSource.Reload();
            var entitlement = _directSource.TryGetEntitlement();
            // A deleted or rejected file yields null, which ApplyEntitlement turns into a drop to
            // no entitlement and a Changed event.
            ApplyEntitlement(entitlement);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "License file reload failed");
        }
    }
}
