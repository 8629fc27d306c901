namespace WeltaVio.Core.Licensing;
using WeltaVio.Core.Entitlements;
/// <summary>
/// The verified content of a license file: the tier, the complete licence's expiry, the customer
/// and licensee, whether an LEP is included (with its own expiry when issued separately), and the
/// billing cadence. Past its <see cref="ExpiresAt"/>, WeltaVio stops updating and keeps the
/// last-shipped build.
///
/// Callers read the live answer through <see cref="CompleteLive"/> / <see cref="LepLive"/> /
/// <see cref="CompleteInGrace"/> / <see cref="LepInGrace"/>. <see cref="IsExpired"/> is retained as
/// a straightforward lapsed-licence query.
/// </summary>
public record LicenseEntitlement(
    LicenseTier Tier,
    DateTime ExpiresAt,
    string CustomerId,
    string Licensee = "",
    bool Lep = false,
    DateTime? LepExpiresAt = null,
    BillingCadence Cadence = BillingCadence.Annual)
{
    /// <summary>How long past the complete licence's expiry the installed build keeps running
    /// unchanged. After <see cref="ExpiresAt"/> the box keeps running, and WeltaVio simply never
    /// ships it an update.</summary>
    public const int CompleteGraceDays = 30;

    /// <summary>The number of days of payment retries before retrying is exhausted.</summary>
    public const int StripeRetryExhaustionDays = 14;

    /// <summary>The annual billing period in days.</summary>
    private const int AnnualBillingPeriodDays = 365;

    /// <summary>The monthly billing period in days.</summary>
    private const int MonthlyBillingPeriodDays = 30;

    /// <summary>
    /// LEP grace floor in days. Independent of cadence.
    /// </summary>
    public const int MinLepGraceDays = 15;

    /// <summary>
    /// LEP grace ceiling in days.
    /// </summary>
    public const int MaxLepGraceDays = 30;

    /// <summary>
    /// How many days after <see cref="LepExpiry"/> the LEP's build keeps running — the
    /// cadence-derived clamp <c>clamp(BillingPeriodDays / 4, MinLepGraceDays, MaxLepGraceDays)</c>;
    /// annual cadence resolves to 30, monthly to 15.
    /// </summary>
    public int LepGraceDays => LepGraceDaysFor(Cadence);

    /// <summary>
    /// Maps a billing <see cref="BillingCadence"/> to the number of days in its period.
    /// </summary>
    private static int BillingPeriodDays(BillingCadence cadence) => cadence switch
    {
        BillingCadence.Monthly => MonthlyBillingPeriodDays,
        _ => AnnualBillingPeriodDays,
    };

    /// <summary>
    /// Cadence → LEP grace day count. Clamps to <c>[MinLepGraceDays, MaxLepGraceDays]</c>.
    /// </summary>
    public static int LepGraceDaysFor(BillingCadence cadence)
    {
        // Integer division: annual gives 365 / 4 = 91 and monthly gives 30 / 4 = 7, before
        // clamping.
        var raw = BillingPeriodDays(cadence) / 4;
        // The clamp turns those into 30 for annual (capped from 91) and 15 for monthly (raised
        // from 7). With the present periods, the clamp sets every result.
        return Math.Clamp(raw, MinLepGraceDays, MaxLepGraceDays);
    }

    /// <summary>The date the LEP's perpetual head expires - <see cref="ExpiresAt"/> when the LEP
    /// was issued without its own head.</summary>
    public DateTime LepExpiry => LepExpiresAt ?? ExpiresAt;

    /// <summary>
    /// Whether the complete licence has expired — a straightforward lapsed-licence query (the claim
    /// is past its expiry), with no grace baked in.
    /// </summary>
    public bool IsExpired => ExpiresAt < DateTime.UtcNow;

    /// <summary>Whether the complete licence is live right now: the claim is not past its expiry
    /// (the edge instant counts as live).</summary>
    public bool CompleteLive(DateTime now) => now <= ExpiresAt;

    /// <summary>Whether the LEP is live right now: an LEP licence whose own head
    /// (<see cref="LepExpiry"/>) has not elapsed.</summary>
    public bool LepLive(DateTime now) => Lep && now <= LepExpiry;

    /// <summary>Whether the complete licence has lapsed but its grace window
    /// (<see cref="CompleteGraceDays"/> past <see cref="ExpiresAt"/>) is still open — the build keeps
    /// running unchanged, and WeltaVio ships it no update.</summary>
    public bool CompleteInGrace(DateTime now) => !CompleteLive(now) && now <= GraceEnd(ExpiresAt, CompleteGraceDays);

    /// <summary>Whether the LEP has lapsed but its grace window (<see cref="LepGraceDays"/>
    /// past <see cref="LepExpiry"/>) is still open — an LEP licence, on its own schedule.</summary>
    public bool LepInGrace(DateTime now) => Lep && !LepLive(now) && now <= GraceEnd(LepExpiry, LepGraceDays);

    // The instant a licence's grace ends, graceDays past its expiry (edge inclusive). The end is
    // pinned at DateTime.MaxValue when the expiry is close enough to make the sum overflow.
    private static DateTime GraceEnd(DateTime expiry, int graceDays)
        => expiry <= DateTime.MaxValue.AddDays(-graceDays) ? expiry.AddDays(graceDays) : DateTime.MaxValue;

    /// <summary>Whether the licence this claim describes still has its build running at all: the
    /// complete licence is live or in its grace window, or the LEP is live or in its grace window.</summary>
    public bool CompleteHonoured(DateTime now) => CompleteLive(now) || CompleteInGrace(now) || LepHonoured(now);

    /// <summary>Whether the LEP's build is still running: the LEP is live or in its grace
    /// window.</summary>
    public bool LepHonoured(DateTime now) => LepLive(now) || LepInGrace(now);
}
