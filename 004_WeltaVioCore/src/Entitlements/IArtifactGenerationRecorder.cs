namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Ledger of the first artifact PRODUCT generation — the clock the Free tier's 30-day export window
/// runs on <i>after</i> the one-time Last Expired Payment grace lapses.
///
/// <para>
/// v<b>0.02.3x.6</b> replaces v0.02.3x.2's Last Expired Payment <i>re</i>-stamp clock (deleted with
/// PR 41c), which conflated two different things: the client may legitimately <b>regenerate</b> an
/// artifact (an equivalent file it can open — a transferred folder, a re-export to a fresh path), so
/// stamping on every generation kept bumping the clock and the entitled window never actually ran out.
/// End users cannot delete artifacts, so the clock is the CLIENT'S claim of first generation — not the
/// server's file-producing run (backup, repair, kiosk re-render).
/// </para>
///
/// <para>
/// v<b>0.02.3x.7</b> made the call server-side: the server turns the client's opaque
/// <c>X-Generation-Token</c> into a <c>GenerationRecorded</c> Stripe case on its own license. The ledger
/// <b>stays on the client</b> — <c>export_first_generation_utc</c> inside the P7 blob — and
/// <see cref="RecordAsync"/> installs it without disturbing a real
/// prior generation. See the granularity decision in issue #405; the "never regresses" rule is there as
/// well and does not apply to writes the client's own ledger already authorised — a regeneration cannot
/// move the stored certificate backwards. It strengthens the previous per-artifact stamp — a determined
/// user could decrypt and re-stamp <c>meta.json</c> on one artifact, but a global ledger has no
/// per-artifact surface to edit. Both the grant and the app are patchable in tier 1 and neither is
/// claimed to resist that; the ledger defeats <i>window-regression plus delete</i>, which is the whole
/// claim.
/// </para>
///
/// <para>
/// Wired in the Server project's DI composition root (a <c>LicenseApiArtifactGenerationRecorder</c>
/// implementation, beside <c>LicenseApiBackupRecorder</c>). Backup/CoreCLI runs never consult the ledger.
/// Fail-open on failure, matching the entitlement guard: an unreachable or malformed P7 blob reads as
/// "no generation yet" and the window runs as if no generation happened.
/// </para>
/// </summary>
public interface IArtifactGenerationRecorder
{
    /// <summary>
    /// The timestamp of the earliest generation this server has recorded for this device, or
    /// <c>null</c> if none — which lets the caller treat the current request's own generation as
    /// the first rather than failing it against a stale window. Deliberately tolerant of a
    /// transient gap between recording and reading.
    /// </summary>
    Task<DateTime?> GetFirstGenerationAsync(CancellationToken ct = default);

    /// <summary>
    /// Record the client's <b>first</b> artifact generation.
    ///
    /// <para>
    /// <b>Token present</b> — the normal, and per #405 only, first time the client generated for this
    /// device.
    /// </para>
    ///
    /// <para>
    /// <b>Token absent</b> — this device predates v0.02.3x.7 (#405) and has not recorded since. Without
    /// a token the server can tell a <i>first</i> generation from a <i>regeneration</i> (an equivalent
    /// file it can open — a transferred folder, a re-export to a fresh path) no more than the v0.02.3x.6
    /// clock could, so the client decides and says so with <c>X-First-Generation-At</c>. Read carefully:
    /// the client sends the date out of a field the JWT grant cannot reach, but it is still a client
    /// claim, and the grant is patchable in tier 1 — this recovers the v0.02.3x.6 <i>semantics</i>, it
    /// does not make the clock more honest. That is the point of the migration: a device's clock
    /// survives upgrading to v0.02.3x.7, whereas reading the absent token as "recorded" wedged the
    /// window at its grace day (#406).
    /// </para>
    ///
    /// <para>
    /// The instruction is trusted <b>only</b> to INSTALL a date over a device that has no recorded
    /// generation — <see cref="IDemoEntitlementGrant"/>'s name-rather-than-verify line. Against a real
    /// prior generation it is <c>IfMatch</c>-guarded and answered <c>412</c>: a legacy client raising
    /// again through the same header is exactly what as-it-was enforcement is for, and the preserved
    /// value is the bytes that prove it. The token, where one is sent, wins over the instruction.
    /// </para>
    /// </summary>
    /// <param name="generatedAtUtc">
    /// When the client generated the <b>first</b> artifact for this device — out of the client's own
    /// ledger, never "now". A later call is a regeneration and must not move it.
    /// </param>
    Task RecordAsync(DateTime generatedAtUtc, CancellationToken ct = default);
}
