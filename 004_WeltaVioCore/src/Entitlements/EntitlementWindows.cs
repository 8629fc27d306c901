namespace WeltaVio.Core.Entitlements;

/// <summary>
/// The lifetime-Free retention windows, in days (#785 — Addendum to the cloud-free-tier ADR:
/// <c>Research/notes/cloud-free-tier-access-limits.md</c>).
///
/// <para>
/// One source of truth for both consumers of the recency window: the read trim on <c>/api/chats</c>
/// (<c>ChatRepository.GetChatsAsync</c>, which fires when the <c>TierStatus</c> seam reads
/// <c>LifetimeFree</c>) and the PDF export filter (<c>ArtifactService</c>'s retention clamp).
/// The existing Free export windows inside ADR 22/09 are deliberately NOT changed by the cloud-free
/// ADR — lifetime-Free layers the whole-account read window on top of the unchanged export contract.
/// </para>
///
/// <para>
/// Mechanism: recency-based — <c>LastMessageDate</c> relative to now — because no projection crosses
/// the cloud seam, so ChatId-pinning a Free viewer would require shipping the seam that ADR forbids.
/// Because the window is recency-based and not chat-pinned, any chat or contact context fetched before
/// the window moved is invalidated on refresh, not greyed.
/// </para>
///
/// <para>
/// The WebApp mirrors these values in <c>Services/EntitlementService.ts</c>
/// (<c>FREE_READ_WINDOW_*</c> / <c>FREE_EXPORT_WINDOW_DAYS</c>); comments name the mirror and the
/// regression test that pins agreement. Change both together.
/// </para>
/// </summary>
public static class EntitlementWindows
{
    /// <summary>
    /// The lifetime read window. 90 days is the bar to earn a serve (ADR 16) — the curated free
    /// !INTENT sweet spot (ADR 15/25).
    /// </summary>
    public const int FreeReadWindowDays = 90;

    /// <summary>
    /// The Free PDF export window. Deliberately shorter than the read window: defending the read
    /// window must not risk reopening export. A larger window is a future pricing decision that is
    /// not blocking (cloud-free ADR); a singleton "let me read a test chat you don't have a premium
    /// entitlement to, on a device with no PC" carve-out must preserve export WHOLESALE (cloud-free
    /// ADR, noted decision).
    /// </summary>
    public const int FreeExportWindowDays = 30;

    /// <summary>
    /// Calendar day count with no window defined — a DaysValid&gt;365 subscription (Stripe intervals
    /// are day/week/month/year) or a demo DaysValid that outlasts a year (the License API mock emits
    /// 1825, a 5-year lifetime stand-in). Valid-non-expiring (lifetime) serves uncapped by contract —
    /// see <c>BackupEntitlementPolicy</c> — so this shared sentinel is where that full extent reads.
    /// </summary>
    public const int Unlimited = int.MaxValue;
}
