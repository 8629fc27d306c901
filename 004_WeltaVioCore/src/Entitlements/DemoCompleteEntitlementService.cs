namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Decorates the live read of the export gate with a demo-device override.
/// A device holding a valid, unexpired <see cref="IDemoEntitlementGrant"/>
/// is reported as Complete/Annual regardless of the local license file
/// state, so long as its UDID matches. All other state (Changed, LepUnlocked)
/// passes through unchanged.
/// </summary>
public sealed class DemoCompleteEntitlementService : IEntitlementService
{
    private readonly IEntitlementService _inner;
    private readonly IDemoEntitlementGrant _grant;
    private readonly Func<string> _currentDeviceUdid;

    public DemoCompleteEntitlementService(
        IEntitlementService inner,
        IDemoEntitlementGrant grant,
        Func<string> currentDeviceUdid)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(currentDeviceUdid);
        _inner = inner;
        _grant = grant;
        _currentDeviceUdid = currentDeviceUdid;
    }

    /// <summary>
    /// Evaluated on every property read, so the device UDID delegate and the grant check run each
    /// time and can change between reads.
    /// </summary>
    private bool DemoComplete => _grant.AppliesTo(_currentDeviceUdid());

    public SubscriptionTier ActiveSubscription
        => DemoComplete ? SubscriptionTier.Complete : _inner.ActiveSubscription;

    public BillingCadence Cadence
        => DemoComplete ? BillingCadence.Annual : _inner.Cadence;

    /// <summary>
    /// LEP, batch export and the licensee name are never overridden by the demo grant.
    /// </summary>
    public bool LepUnlocked => _inner.LepUnlocked;

    public bool FullHistoryEnabled => DemoComplete || _inner.FullHistoryEnabled;

    public bool RedactionEnabled => DemoComplete || _inner.RedactionEnabled;

    public bool BatchExportEnabled => _inner.BatchExportEnabled;

    /// <summary>
    /// int.MaxValue stands for no window; callers doing date arithmetic with it must guard against
    /// overflow.
    /// </summary>
    public int MessageWindowDays
        => DemoComplete ? int.MaxValue : _inner.MessageWindowDays;

    public int ExportWindowDays
        => DemoComplete ? int.MaxValue : _inner.ExportWindowDays;

    // A demo device is never asked to attend to billing.
    public bool BillingNeedsAttention => !DemoComplete && _inner.BillingNeedsAttention;

    public string LicenseeName => _inner.LicenseeName;

    public event Action? Changed
    {
        // Subscribers attach straight to the inner service, so a demo grant becoming valid or
        // expiring does not itself raise Changed.
        add => _inner.Changed += value;
        remove => _inner.Changed -= value;
    }
}
