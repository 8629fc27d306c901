using System.Text.Json;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// One attributable, machine-readable account of a cross-workspace or cross-process
/// collision on a declared surface.
///
/// This is a record and not a log line so that every attributed event carries its
/// <b>other party</b> as data. <see cref="ToLogLine"/> renders it for humans and
/// <see cref="ToJson"/> is the stable form appended to the collision ledger.
/// </summary>
/// <param name="Surface">The declared surface name.</param>
/// <param name="Kind">Whether the surface is genuinely shareable.</param>
/// <param name="Workspace">
/// The workspace THIS process runs in — taken from the checkout's HEAD, not from
/// the folder name (see <see cref="WorkspaceCollision.CurrentWorkspace"/>). Two
/// checkouts can share a folder name, so this is the identity that is recorded.
/// </param>
/// <param name="WorktreePath">
/// Where this working copy lives on disk — a <b>path datum, not an identifier</b>.
/// Recorded so a held lock is reconstructible to a checkout, not so anything resolves through it.
/// </param>
/// <param name="Pid">The PID of the process this record is about.</param>
/// <param name="Expected">
/// What resolution <b>wanted</b>: a path the caller explicitly requested, in which
/// case <see cref="Resolved"/> may differ because the directory was not
/// creatable, or an empty string for a process-global mutex, which holds no path.
/// </param>
/// <param name="Resolved">What this process actually bound — lock path, IPC endpoint, pipe, or URL prefix.</param>
/// <param name="OtherParty">
/// The PID and identity of whatever holds it, or <see langword="null"/> when it
/// could not be attributed. Never invented; see <see cref="OtherPartyGap"/>.
/// </param>
/// <param name="OtherPartyGap">
/// When <see cref="OtherParty"/> is <see langword="null"/>, <i>why</i> it could
/// not be attributed, so the account says so rather than omitting it.
/// </param>
/// <param name="Outcome">What the caller did about the collision.</param>
/// <param name="TimestampUtc">When the resolution decision completed.</param>
/// <param name="Correlation">
/// The SAME value every process that resolves to this surface records. It makes a
/// collision attributable to <i>both</i> parties without either knowing the other
/// exists. Derived from <c>surface ∥ bound endpoint</c>, with the endpoint lower-cased,
/// because resolution is case-insensitive.
/// </param>
public sealed record CollisionRecord(
	string Surface,
	SurfaceKind Kind,
	string Workspace,
	string WorktreePath,
	int Pid,
	string Expected,
	string Resolved,
	string? OtherParty,
	string? OtherPartyGap,
	CollisionOutcome Outcome,
	string TimestampUtc,
	string Correlation)
{
	/// <summary>The stable, machine-readable form.</summary>
	public string ToJson() => JsonSerializer.Serialize(this);

	/// <summary>
	/// The one-line human-readable rendering, including the remediation.
	/// </summary>
	public string ToLogLine()
	{
		// When no other party is named, the gap is still printed, so a missing attribution reads
		// as "unidentified" rather than disappearing.
		var other = OtherParty
			?? $"(unidentified{(OtherPartyGap is null ? "" : $": {OtherPartyGap}")})";
		// This is a single line with no newlines, so one grep returns the whole account.
		return
			$"[collision] surface={Surface} kind={Kind} outcome={Outcome} " +
			$"workspace={Workspace} worktree={WorktreePath} pid={Pid} " +
			$"expected={Expected} resolved={Resolved} " +
			$"other={other} " +
			$"correlation={Correlation} fix={Fix}";
	}

	/// <summary>
	/// The remediation is DEPENDENT ON <see cref="Kind"/> — a shared surface
	/// reports its wait, while per-working-copy infrastructure reports its collision.
	/// </summary>
	public string Fix => Kind == SurfaceKind.Shared
		? $"{Surface} is shared by design; no action unless the wait exceeded its budget"
		: OtherParty is null
			? $"this run could not establish a private {Surface} ({OtherPartyGap ?? "cause unknown"}); " +
			  "fix that cause — no other workspace is implicated"
			: $"another workspace is using {Surface}; set the per-workspace override " +
			  "for it, or stop that workspace";
}
