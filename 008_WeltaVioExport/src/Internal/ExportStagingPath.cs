namespace WeltaVio.Export.Internal;

/// <summary>
/// The export engine
/// renders to a sibling staging path, fsyncs, then atomic-moves to the
/// final caller-supplied path. Until the publish-on-success
/// path runs we must guarantee no caller observes a half-written PDF, JSON,
/// or archive at the canonical filename.
/// </summary>
internal static class ExportStagingPath
{
    private const string Suffix = ".staging";

    /// <summary>
    /// Returns <c>finalPath + ".staging"</c>. Callers write to the
    /// staging path first, fsync, then
    /// <see cref="Core.Infrastructure.AtomicFileWriter.AtomicMoveAsync"/>
    /// onto <paramref name="finalPath"/>.
    /// </summary>
    internal static string For(string finalPath) => finalPath + Suffix;

    /// <summary>
    /// Best-effort staging-file cleanup. Used on cancellation and on
    /// failure so a half-written staging file does not survive into the
    /// next export attempt and shadow the canonical filename. Swallows
    /// IO errors — the caller's exception is what surfaces, not a
    /// secondary cleanup failure.
    /// </summary>
    internal static void Discard(string stagingPath)
    {
        // File.Delete does nothing when the file is already absent, so calling this after a
        // successful move is harmless.
        try { File.Delete(stagingPath); }
        catch
        {
            // intentional swallow — see XML doc above.
        }
    }
}
