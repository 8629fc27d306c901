using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Immutable on-disk record of a device's first artifact generation. It lives
/// in the data directory, outside the per-device output trees.
/// </summary>
public record ArtifactGenerationRecord
{
    /// <summary>
    /// When artifacts were first generated. UTC. Written once: later
    /// regenerations do not rewrite it.
    /// </summary>
    public DateTime FirstGeneratedAtUtc { get; init; }
}

/// <summary>
/// The single place that reads and writes the first-generation record.
///
/// <para>
/// State machine: absent (never generated) → recorded. It never leaves the
/// recorded state. A record that cannot be read is reported as absent.
/// </para>
/// </summary>
public sealed class ArtifactGenerationRecorder : IArtifactGenerationRecorder
{
    private const string RecordFileName = "artifact-generation.json";

    private readonly JsonConfigurationStore<ArtifactGenerationRecord> _store;
    private readonly ILogger<ArtifactGenerationRecorder>? _logger;
    /// <summary>
    /// Serialises reads and writes so two concurrent RecordAsync calls cannot both see "absent" and
    /// both write.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ArtifactGenerationRecorder(ILogger<ArtifactGenerationRecorder>? logger = null)
        : this(
            WeltaVioPaths.DataFile(RecordFileName),
            new AtomicFileWriter(),
            logger)
    {
    }

    public ArtifactGenerationRecorder(
        string filePath,
        AtomicFileWriter writer,
        ILogger<ArtifactGenerationRecorder>? logger = null)
    {
        _store = new JsonConfigurationStore<ArtifactGenerationRecord>(filePath, writer);
        _logger = logger;
    }

    public async Task<DateTime?> GetFirstGenerationAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadRecordedTimestampAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecordAsync(DateTime generatedAtUtc, CancellationToken ct = default)
    {
        try
        {
            // Acquired inside its own try so a cancelled wait returns without reaching the finally
            // that releases a gate never taken.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before we could touch the disk. Nothing recorded and
            // nothing to clean up.
            return;
        }
        try
        {
            // The check and the write happen under the same gate hold, which is what keeps the
            // record write-once.
            var existing = await ReadRecordedTimestampAsync(ct).ConfigureAwait(false);
            if (existing.HasValue)
            {
                // First generation is the fact that matters. A later re-render
                // must not overwrite it.
                return;
            }
            await _store.WriteAsync(new ArtifactGenerationRecord
            {
                FirstGeneratedAtUtc = generatedAtUtc,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Best-effort. A dropped write must never fail the artifact pass.
            _logger?.LogWarning(ex, "Could not record first artifact generation at {Path}",
                _store.FilePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DateTime?> ReadRecordedTimestampAsync(CancellationToken ct)
    {
        try
        {
            var record = await _store.ReadAsync(ct).ConfigureAwait(false);
            // A default timestamp is treated as absent, so a record holding DateTime.MinValue will
            // be overwritten by the next RecordAsync.
            if (record is null || record.FirstGeneratedAtUtc == default)
            {
                return null;
            }
            return record.FirstGeneratedAtUtc;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Artifact generation record at {Path} is unreadable",
                _store.FilePath);
            return null;
        }
    }
}
