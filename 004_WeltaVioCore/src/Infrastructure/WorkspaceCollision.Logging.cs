using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Resolution of the current workspace, attributable collision records, and
/// the startup posture line: the answer to "which mechanism held
/// what" is one log line from either process.
/// </summary>
public static class WorkspaceCollision
{
	/// <summary>Working-copy marker on every checkout and every generated worktree.</summary>
	private const string GitEntryName = ".git";

	/// <summary>
	/// UNIT SEPARATOR between the surface and the resolved endpoint in the correlation
	/// input, so two different pairs cannot concatenate to the same text.
	/// </summary>
	private const char KeySeparator = '\u001F';

	// ── Workspace resolution ────────────────────────────────────────────

	/// <summary>
	/// THE CURRENT WORKSPACE, from the CHECKOUT ITSELF — not from what a directory
	/// happens to be called.
	///
	/// The branch is read from the files a checkout is made of. For a worktree the
	/// <c>.git</c> entry is a FILE holding a <c>gitdir:</c> pointer, not a directory.
	/// When no branch can be read — a detached HEAD, a missing or unreadable file —
	/// the folder name is used instead.
	/// </summary>
	public static string CurrentWorkspace(string worktreePath)
	{
		try
		{
			var gitEntry = Path.Combine(worktreePath, GitEntryName);
			// The existence of a file, not a directory, marks a linked worktree; for a normal
			// checkout the HEAD sits inside the .git directory.
			var branch = File.Exists(gitEntry)
				? ReadWorktreeBranch(worktreePath)
				: ReadHeadBranch(Path.Combine(gitEntry, "HEAD"));
			// TrimEnd removes a trailing separator, so "C:\repo\main\" still yields "main"; only
			// the primary separator is trimmed.
			return branch ?? Path.GetFileName(worktreePath.TrimEnd(Path.DirectorySeparatorChar));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unreadable checkout degrades to the folder name rather than failing the collision
			// report.
			return Path.GetFileName(worktreePath.TrimEnd(Path.DirectorySeparatorChar));
		}
	}

	/// <summary>
	/// Resolves a linked worktree's current branch from its <c>.git</c> pointer file.
	/// </summary>
	/// <remarks>
	/// Returns <see langword="null"/> when the pointer is not a <c>gitdir:</c> line or
	/// the target has no HEAD, so the caller's folder-name fallback still applies.
	/// </remarks>
	private static string? ReadWorktreeBranch(string worktreePath)
	{
		var pointer = File.ReadAllText(Path.Combine(worktreePath, GitEntryName)).Trim();
		if (!pointer.StartsWith("gitdir:", StringComparison.Ordinal))
			return null;

		// The pointer is relative to the worktree on some setups, so it is combined
		// rather than trusted as an absolute path.
		var gitDir = pointer["gitdir:".Length..].Trim();
		// Path.Combine returns gitDir unchanged when it is absolute, so both relative and absolute
		// pointers work.
		return ReadHeadBranch(Path.Combine(worktreePath, gitDir, "HEAD"));
	}

	/// <summary>
	/// Returns the current branch named at the HEAD file, or <see langword="null"/> for a
	/// detached checkout or a missing file.
	/// </summary>
	private static string? ReadHeadBranch(string headPath)
	{
		if (!File.Exists(headPath))
			return null;

		var head = File.ReadAllText(headPath).Trim();
		if (!head.StartsWith("ref: refs/heads/", StringComparison.Ordinal))
			return null;

		// A slash in the branch name is preserved, for example "feature/x".
		return head["ref: refs/heads/".Length..];
	}

	// ── Attributable records ────────────────────────────────────────────

	/// <summary>
	/// Appends and returns one attributable record — the collision ledger.
	///
	/// OUTCOME BY KIND: a contended
	/// <see cref="SurfaceKind.Shared"/> surface MAY WAIT for its other party, while
	/// per-working-copy infrastructure FAILS RATHER THAN WAIT,
	/// because a per-working-copy collision is the defect being attributed and
	/// waiting on it only delays the diagnosis.
	///
	/// THE CORRELATION MUST BE DERIVABLE BY THE OTHER PROCESS. It is the SHA-256
	/// prefix of <c>surface ∥ resolved</c>, because the other party cannot see this
	/// process's state — it must compute the SAME value from the same inputs to be
	/// able to name this record. <c>surface</c> is in the key because two different
	/// surfaces may resolve to equal-looking strings and must not collide with each
	/// other; and <c>resolved</c> is compared case-insensitively because both the lock
	/// path and a Windows IPC named pipe fold case.
	/// </summary>
	/// <param name="surface">The surface name.</param>
	/// <param name="kind">Whether the surface is genuinely shareable.</param>
	/// <param name="worktreePath">The working copy this process resolved against.</param>
	/// <param name="expected">
	/// What resolution wanted — a path the caller explicitly requested, or an
	/// empty string for a process-global mutex, which names no path.
	/// </param>
	/// <param name="resolved">What this process actually bound.</param>
	/// <param name="otherParty">The colliding PID and identity, or <see langword="null"/> when unattributable.</param>
	/// <param name="otherPartyGap">
	/// When <paramref name="otherParty"/> is <see langword="null"/>, why.
	/// </param>
	public static CollisionRecord Record(
		string surface,
		SurfaceKind kind,
		string worktreePath,
		string expected,
		string resolved,
		string? otherParty = null,
		string? otherPartyGap = null)
	{
		// The outcome is fixed by kind alone; the caller cannot record any other outcome.
		var outcome = kind == SurfaceKind.Shared
			? CollisionOutcome.WaitedForOtherParty
			: CollisionOutcome.FailedRatherThanWait;

		var result = new CollisionRecord(
			surface,
			kind,
			CurrentWorkspace(worktreePath),
			worktreePath,
			Environment.ProcessId,
			expected,
			resolved,
			otherParty,
			otherPartyGap,
			outcome,
			DateTime.UtcNow.ToString("O"),
			CorrelationFor(surface, resolved));
		Append(result);
		return result;
	}

	/// <summary>
	/// The correlation both colliding parties derive independently: the first six
	/// bytes of the SHA-256 of <c>surface ∥ resolved</c>, as lower-case hex.
	/// </summary>
	private static string CorrelationFor(string surface, string resolved)
	{
		// Only the resolved endpoint is lower-cased; the surface name is hashed as given, so both
		// parties must spell the surface identically.
		var key = $"{surface}{KeySeparator}{resolved.ToLowerInvariant()}";
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
		// Six bytes give twelve hex characters, for example "3fa29c01be7d".
		return Convert.ToHexString(hash.AsSpan(0, 6)).ToLowerInvariant();
	}

	/// <summary>
	/// Where the collision appends ship.
	/// Defaults to <c>weltavio-collisions.jsonl</c> under the machine-scoped temp root
	/// for collisions when nothing is set. Override with <c>WELTAVIO_COLLISION_LOG</c>.
	/// </summary>
	public static string LogPath =>
		EnvironmentalTruth.Get(LogPathVariable) is { Length: > 0 } hit
			? hit
			: Path.Combine(
				EnvironmentalTruth.TempRootFor("collisions", TempScope.Machine),
				"weltavio-collisions.jsonl");

	/// <summary>
	/// Serializes appends within this process, so two records written at once
	/// never interleave in the ledger.
	/// </summary>
	private static readonly Lock AppendGate = new();

	/// <summary>Appends one attributable collision record to <see cref="LogPath"/> under process-global write exclusion.</summary>
	/// <param name="record">The record to persist as one JSONL line.</param>
	private static void Append(CollisionRecord record)
	{
		// One self-contained line per call; no header, no envelope — a JSONL append
		// log must stay a stream a single line can be split from cleanly.
		var line = record.ToJson() + Environment.NewLine;
		// This lock only excludes threads in this process; other processes are kept off only by
		// FileShare.Read on each open.
		using var exclusion = AppendGate.EnterScope();
		for (int attempt = 0; attempt < AppendAttempts; attempt++)
		{
			try
			{
				// Resolve the path each attempt so a transient configuration miss can recover.
				var path = LogPath;
				// GetDirectoryName is null for a root path and empty for a bare file name; in
				// either case there is no directory to create.
				var directory = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(directory))
					Directory.CreateDirectory(directory);
				using var stream = new FileStream(
					path,
					FileMode.Append,
					FileAccess.Write,
					FileShare.Read);
				// A single Write of the whole line keeps each record on its own line while this
				// process holds the lock.
				var bytes = Encoding.UTF8.GetBytes(line);
				stream.Write(bytes);
				return;
			}
			catch (IOException ex)
			{
				// 300 ms is enough to outlast transient contention; anything longer is a real denial.
				if (attempt == AppendAttempts - 1)
				{
					Drop(record, $"{AppendAttempts} attempts exhausted: {ex.Message}");
					return;
				}
				// The sleep happens while holding AppendGate, so other threads' records wait
				// behind the retries, up to about 11 × 25 ms.
				Thread.Sleep(AppendRetryDelayMs);
			}
			catch (Exception ex) when (ex is UnauthorizedAccessException or NotSupportedException)
			{
				// A path that is never granted access is not transient; retrying would only delay this report.
				Drop(record, ex.Message);
				// Any other exception type escapes this method and reaches the caller of Record.
				return;
			}
		}
	}

	/// <summary>
	/// The environment variable that overrides <see cref="LogPath"/>.
	/// </summary>
	public const string LogPathVariable = "WELTAVIO_COLLISION_LOG";

	/// <summary>12 attempts at <see cref="AppendRetryDelayMs"/> ≈ 300 ms of patience.</summary>
	/// <remarks>
	/// 300 ms is ENOUGH TO OUTLAST TRANSIENT CONTENTION — two concurrent services,
	/// one holding the file for microseconds per record — and short enough that a
	/// genuine denial fails visibly rather than hanging the process that is
	/// reporting the collision.
	/// </remarks>
	private const int AppendAttempts = 12;
	/// <summary>
	/// Twelve attempts with eleven sleeps of 25 ms come to roughly 275–300 ms before the record is
	/// dropped.
	/// </summary>
	private const int AppendRetryDelayMs = 25;

	/// <summary>Counts collision records that could not be appended and were reported to stderr instead.</summary>
	private static long _droppedCount;

	/// <summary>
	/// RECORDS ITS OWN LOSS. Silence here would be indistinguishable from "no collision
	/// happened".
	/// </summary>
	private static void Drop(CollisionRecord record, string reason)
	{
		// This counter is not interlocked; Drop is reached from within AppendGate, so increments
		// are serialised.
		_droppedCount++;
		try
		{
			// The full log line is written so the record survives on stderr even though the ledger
			// lost it.
			Console.Error.WriteLine(
				$"[collision] DROPPED (log incomplete, {_droppedCount} so far): {reason} " +
				$"-- unwritten record: {record.ToLogLine()}");
		}
		catch (IOException)
		{
			// Stderr itself can be gone (service host with no console); the increment
			// above still makes the loss visible to anything that checks the count.
		}
	}

	// ── Startup posture ─────────────────────────────────────────────────

	/// <summary>
	/// One line stating outright which workspace this process resolves to and what
	/// mode each declared surface resolved in.
	///
	/// TAKEN AS INPUT, not re-read. Re-resolving here would duplicate
	/// each consumer's resolution logic and let the report drift from it.
	/// </summary>
	public static string Posture(IReadOnlyList<(string Name, string Value, bool Overridden)> surfaces)
	{
		var lines = surfaces.Select(s =>
			$"[isolation]   {s.Name}={s.Value} ({(s.Overridden ? "OVERRIDDEN" : "DEFAULT-SHARED")})");

		// Every surface that is not overridden is counted as shared by default, whatever its
		// actual kind.
		var defaultShared = surfaces.Count(s => !s.Overridden);
		return string.Join(Environment.NewLine, new[]
		{
			$"[isolation] workspace={EnvironmentalTruth.CurrentWorkspace} pid={Environment.ProcessId} " +
			$"surfaces={surfaces.Count} default-shared={defaultShared}",
		}.Concat(lines));
	}

	// ── Holder attribution ──────────────────────────────────────────────

	/// <summary>
	/// Who, as precisely as the operating system allows, holds this FILE.
	///
	/// <b>It usually cannot answer</b> — which is why
	/// <see cref="CollisionRecord.OtherPartyGap"/> must say so rather than omit the
	/// account, and why the log line must say "unidentified" rather than imply
	/// there was no collision.
	///
	/// The probe opens the file with <c>FileShare.None</c>; a refusal means the file is
	/// held, and the running service processes are listed as likely holders. It never
	/// ESTABLISHES the holder, because the next instant can change the answer.
	/// </summary>
	public static (string? Holder, string? Gap) TryIdentifyFileHolder(string path)
	{
		// A file that does not exist is not identifiable — it is absent.
		if (!File.Exists(path))
			return (null, "file does not exist");
		try
		{
			// If the exclusive open succeeds, nothing held the file at that instant; the result
			// says nothing about a moment later.
			using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				// Both values being null means the file was free, which is distinct from an
				// unattributed holder, which carries a gap.
				return (null, null); // acquired before anything else
			}
		}
		catch (IOException)
		{
			// The OS does not name the owner of a locked file, so an open handle is
			// never a reliable attribution — we say so rather than guess.
			return (DescribeLikelyHolders(path),
				"OS does not expose the owning PID for a locked file");
		}
		catch (UnauthorizedAccessException ex)
		{
			// A permission refusal does not prove the file is held, so no candidate holders are
			// listed.
			return (null, ex.Message);
		}
	}

	/// <summary>
	/// Describes the candidate processes that may be holding a lock file.
	/// </summary>
	private static string? DescribeLikelyHolders(string path)
	{
		// List the service's pids so the record is a starting point rather than a shrug.
		var services = DescribeProcessHolders("WeltaVio.Service");
		// Null here means process enumeration failed; "no other process found" is a non-null
		// answer.
		if (services is not null)
			return $"locked; {services} (or an app holding a stale handle on {path})";

		return "locked, holder enumeration unavailable";
	}

	/// <summary>
	/// Describes the other running instances of the specified process.
	/// </summary>
	public static string? DescribeProcessHolders(string processName)
	{
		try
		{
			var self = Environment.ProcessId;
			// The current process is excluded so that a service probing its own lock does not name
			// itself.
			var candidates = Process.GetProcessesByName(processName)
				.Where(p => p.Id != self)
				.Select(p => p.Id)
				.ToList();

			return candidates.Count == 0
				? $"no other {processName} process found"
				: $"other {processName} pids=" + string.Join(",", candidates);
		}
		catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
		{
			// When enumeration is unsupported or fails, null is returned so the caller reports
			// that it is unavailable rather than listing no holders.
			return null;
		}
	}
}
