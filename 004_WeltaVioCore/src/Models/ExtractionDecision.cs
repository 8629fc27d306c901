namespace WeltaVio.Core.Models;

/// <summary>
/// Pure strategy decision for a single extraction run. Orchestration layer dispatches to
/// the matching executor path.
/// </summary>
public enum ExtractionDecision
{
    /// <summary>No source attachments with explicit content-based extensions found — skip.</summary>
    Skip,
    /// <summary>Extract only files newer than the per-device max(attachments.Created).</summary>
    Incremental,
    /// <summary>First run, version drift, or explicit full request — extract everything.</summary>
    Full,
    /// <summary>
    /// Resume an interrupted extraction. Entered when the prior state machine reached the attachments
    /// sub-phase and was killed (power loss, force-close, crash) before sticky <c>extractor-done.json</c>
    /// landed. Decision logic falls through Pass-1 (anchors) and Step 1 / Step 2 / Step 2.5 (force-re-run
    /// flags already derived from missing payload/marker files); Pass-2 reprocesses only surrogate
    /// attachments. Mixed-backup re-translation is skipped when manifest.db surrogates exist and
    /// extraction.db chats already contain rich bodies (continued backup + powerloss resume). Disk
    /// is restored from the manifest so file:// thumbnail and album-folder caches are not nuked.
    /// </summary>
    Resume,
    StoreOnly = Skip
}
