namespace WeltaVio.Core.Entitlements;

/// <summary>
/// An instruction from outside the server assembly — a loaded demo build (ADR 24) — that tells the
/// SERVER to grant entitlement for the device it is <i>already</i> hosting.
///
/// <para>
/// Exists so that Core names this rather than reaching server assembly internals to recognise a demo
/// license. That reach already took the flat-file store's <c>demo-*</c> check (ADR 24 — removed by the
/// licensing overhaul, server AssemblyVersion 0.02.32.9), and this is the other copy; left in Core it
/// would have been the last thing holding a method that no longer has a caller.
/// </para>
///
/// <para>
/// <b>Why this is an instruction and not a detection.</b> The flat-file store RECOGNISED <c>demo-*</c>
/// because the device arrived in a request and Core had no channel back to the hosting process.<br/>
/// <br/>
/// v<b>0.02.3x.5</b> gave Core a channel — the Server's own signing key — and used it to refuse ever
/// granting a Change Vendor binding for any <c>demo-*</c> UDID no matter what the environment said.
/// <b>v0.02.3x.6 removes that allowlist:</b> a hard-coded fixture is intrinsically unrotatable and a
/// by-definition disclosed identity (#408), which both the Change Vendor decision criteria and the
/// repo's own designs-and-signing doc reject outright. Client-proposed identity can never be proven
/// unspoofable, so the only safe form of the recognition is an instruction from outside the assembly:
/// the composition root constructs the Server with a <see cref="IDemoEntitlementGrant"/> that matches
/// whatever the demo host claims.
/// </para>
///
/// <para>
/// The grant custodies the CEREMONY's stored trust root, which is what makes this still work with the
/// shipped UDID reduced to 18 hex characters over truncated SHA-256 (#408) and no longer a MAC — no
/// per-device key is derived, so there is no secret for a mint to hold.
/// </para>
///
/// <para>
/// <b>The seam is closed by an allowlist, not by caller discipline.</b> A demo Server composed with
/// <c>ServerOptions.UseDemoEntitlementGrant</c> answers for demo devices only: a real UDID is refused a
/// Change Vendor grant AND a v<b>0.02.3x.6</b> artifact recording — 401 in both cases, pinned by a
/// behaviour test that drives this handle's own <c>TryAccept</c>. The ADR 3 first-time class constructs
/// and records under any context regardless of this handle, which is HOW demo report artifacts reach a
/// demo companion today and so cannot be removed here; what v0.02.3x.6 takes away from it is the
/// power to move a recorded date. See the allow-arm's doc comment for the why.
/// </para>
///
/// <para>
/// The through-line (ADR 23): the SERVER is the one that grants, so <c>WeltaVio.Shared</c>'s
/// entitlement checks pass <i>organically</i> — no <c>if (demo)</c> branch appears in Shared or in the
/// WebApp, and this remains the only line that names either thing.
/// </para>
/// </summary>
public interface IDemoEntitlementGrant
{
    /// <summary>True when this host is demonstrating <paramref name="deviceUdid"/> and the Server may grant for it.</summary>
    bool AppliesTo(string deviceUdid);
}
