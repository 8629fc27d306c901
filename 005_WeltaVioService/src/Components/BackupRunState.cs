using System.Collections.Concurrent;

namespace WeltaVio.Service.Components;

/// <summary>
/// Tracks per-run cumulative counters for a backup run.
///
/// Two byte-counter scopes are tracked:
///   * <see cref="WireBytesReceived"/> — every byte reported as received,
///     not deduped.
///   * <see cref="RunBytesReceived"/> — bytes of unique <c>DevicePath</c>
///     values landed so far; a path reported again is not counted twice.
///
/// <see cref="WireFilesReceived"/> mirrors the wire scope (raw file count);
/// <see cref="RunFilesReceived"/> is the number of distinct device paths in
/// <c>_seenDevicePaths</c>.
/// </summary>
internal sealed class BackupRunState
{
	// Wire-level counters; updated with Interlocked operations.
	private long _wireBytesReceived;
	private long _wireBytesWritten;
	/// <summary>
	/// This is an int, so it wraps after about 2.1 billion files. The byte counters are long.
	/// </summary>
	private int _wireFilesReceived;

	// Bytes of paths seen for the first time.
	private long _runBytesReceived;

	// Deduped device paths seen in this run.
	private readonly ConcurrentDictionary<string, byte> _seenDevicePaths
		= new(StringComparer.Ordinal);

	/// <summary>
	/// The default DateTime value means "not started"; EnsureStarted relies on that.
	/// </summary>
	public DateTime StartedUtc { get; private set; }

	/// <summary>
	/// Seconds spent preparing before the first file's bytes arrived.
	/// </summary>
	public double? PreparingDurationSeconds { get; set; }

	/// <summary>1 for the first wire-level attempt, 2 after a single resume, etc.</summary>
	public int AttemptCount { get; set; }

	/// <summary>True for attempt 2+.</summary>
	public bool IsResumeAttempt { get; set; }

	/// <summary>
	/// The first call fixes the start time, and later calls return that stored value unchanged.
	/// Reset returns StartedUtc to default, so the next call starts a new run. This check-then-set
	/// is not synchronized.
	/// </summary>
	public DateTime EnsureStarted(DateTime nowUtc)
	{
		if (StartedUtc == default)
		{
			StartedUtc = nowUtc;
		}

		return StartedUtc;
	}

	/// <summary>
	/// Records a received file. The wire counters are always increased; the
	/// run byte counter is increased only the first time a non-empty
	/// <paramref name="devicePath"/> is seen, so duplicates do not
	/// double-count progress.
	/// </summary>
	public void RecordFileReceived(string? devicePath, long bytes)
	{
		// The wire counters are updated before the empty-path check. Files without a device path
		// still count toward WireBytesReceived and WireFilesReceived, but never toward the run
		// counters.
		Interlocked.Add(ref _wireBytesReceived, bytes);
		Interlocked.Increment(ref _wireFilesReceived);

		// A null or empty path cannot be deduplicated, so it is excluded from RunFilesReceived and
		// RunBytesReceived.
		if (string.IsNullOrEmpty(devicePath)) return;
		// Only the first report of a path adds to the run byte counter. A later report with a
		// different size is ignored for run bytes, but it still counts fully in the wire counters.
		if (!_seenDevicePaths.TryAdd(devicePath, 0)) return;
		Interlocked.Add(ref _runBytesReceived, bytes);
	}

	/// <summary>
	/// Adds to the count of bytes written to disk.
	/// </summary>
	public void AddBytesWritten(long bytes) =>
		Interlocked.Add(ref _wireBytesWritten, bytes);

	/// <summary>Thread-safe read of the wire-byte counter for snapshot capture.</summary>
	public long WireBytesReceived => Interlocked.Read(ref _wireBytesReceived);

	/// <summary>Thread-safe read of the deduped bytes received in this run.</summary>
	public long RunBytesReceived => Interlocked.Read(ref _runBytesReceived);

	/// <summary>Thread-safe read of the wire-file counter for snapshot capture.</summary>
	public int WireFilesReceived => Volatile.Read(ref _wireFilesReceived);

	/// <summary>Deduped count of files completed so far in this run.</summary>
	public int RunFilesReceived => _seenDevicePaths.Count;

	/// <summary>
	/// Thread-safe read of the bytes written so far.
	/// </summary>
	public long WireBytesWritten => Interlocked.Read(ref _wireBytesWritten);

	/// <summary>Zero every counter and timestamp.</summary>
	public void Reset()
	{
		// Each counter is zeroed atomically, but the reset as a whole is not. A RecordFileReceived
		// call running at the same time can leave run bytes counted for a path just cleared from
		// _seenDevicePaths, or the reverse.
		Interlocked.Exchange(ref _wireBytesReceived, 0);
		Interlocked.Exchange(ref _wireBytesWritten, 0);
		Interlocked.Exchange(ref _wireFilesReceived, 0);
		Interlocked.Exchange(ref _runBytesReceived, 0);
		_seenDevicePaths.Clear();
		StartedUtc = default;
		PreparingDurationSeconds = null;
		AttemptCount = 0;
		IsResumeAttempt = false;
	}
}
