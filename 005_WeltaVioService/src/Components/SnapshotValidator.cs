using Netimobiledevice.Plist;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// Structural snapshot validation: <c>Manifest.plist</c> parses and
/// <c>Manifest.db</c> exists and opens with the SQLite file header.
/// </summary>
/// <remarks>
/// Lives in the service, not Core: it depends on
/// <c>Netimobiledevice.Plist.PropertyList</c>, which Core has no reference to
/// (the same reason the per-file manifest check is
/// <see cref="IBackupManifestService"/> rather than a Core component).
/// </remarks>
internal sealed class SnapshotValidator : ComponentBase, ISnapshotValidator
{
    public SnapshotValidator(ILogger logger)
        : base(logger, "Snapshot Validator")
    {
    }

    /// <inheritdoc />
    public SnapshotValidationResult Validate(string backupRootPath, string udid)
    {
        // The device directory is the backup root joined with the udid; every later check reads
        // files inside it.
        var deviceDir = Path.Combine(backupRootPath, udid);

        // ── 1. The device snapshot directory ─────────────────────────────
        if (!Directory.Exists(deviceDir))
        {
            return Fail($"snapshot directory is missing ({deviceDir})");
        }

        // ── 2. Manifest.plist must exist AND parse ───────────────────────
        // A torn/empty Manifest.plist degrades the Snapshot library's resume
        // to a FULL whole-device re-transfer — the exact storage-multiplier
        // failure this gate exists to catch.
        var backupPlistPath = Path.Combine(deviceDir, "Manifest.plist");
        if (!File.Exists(backupPlistPath))
        {
            return Fail("Manifest.plist is missing — the library would silently " +
                        "degrade this resume to a FULL whole-device re-transfer");
        }

        // Parsing is only a structural check here; the parsed content is discarded.
        try
        {
            PropertyList.LoadFromByteArray(File.ReadAllBytes(backupPlistPath));
        }
        catch (Exception ex)
        {
            return Fail($"Manifest.plist is unparseable ({ex.GetType().Name}: {ex.Message})");
        }

        // ── 3. Manifest.db must exist, be non-empty, carry the SQLite header
        var manifestDbPath = Path.Combine(deviceDir, "Manifest.db");
        if (!File.Exists(manifestDbPath))
        {
            return Fail("Manifest.db is missing");
        }

        try
        {
            // FileShare.ReadWrite lets this open succeed even while another process holds the
            // database open for writing.
            using var safety = new FileStream(
                manifestDbPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // A zero-length file gets its own message so that it is not reported as a header
            // mismatch.
            if (safety.Length == 0)
            {
                return Fail("Manifest.db is empty (0 bytes)");
            }

            var header = new byte[SqliteHeader.Length];
            var read = safety.Read(header, 0, header.Length);
            // A short read counts as failure: a file shorter than the 16-byte header cannot be a
            // valid SQLite database.
            if (read < SqliteHeader.Length || !header.AsSpan().SequenceEqual(SqliteHeader))
            {
                return Fail("Manifest.db does not start with the SQLite file header " +
                            "(torn/corrupt file)");
            }
        }
        catch (Exception ex)
        {
            return Fail($"Manifest.db could not be read ({ex.GetType().Name}: {ex.Message})");
        }

        LogDebug("Snapshot integrity validation passed for {DeviceDirectory}", deviceDir);
        return SnapshotValidationResult.Valid;
    }

    /// <summary>
    /// Every failure path logs at error level before returning, so callers only need to act on the
    /// result.
    /// </summary>
    private SnapshotValidationResult Fail(string reason)
    {
        LogError("Snapshot integrity validation FAILED: {Reason} (#2198 P1-3b)", reason);
        return SnapshotValidationResult.Invalid(reason);
    }

    /// <summary>
    /// The bytes every well-formed SQLite file begins with, stated here as ASCII.
    /// </summary>
    private static readonly byte[] SqliteHeader = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");
}
