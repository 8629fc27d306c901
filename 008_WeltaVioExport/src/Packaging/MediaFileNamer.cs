using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// Internal helper to compute the media file names
/// for a chat's attachment list. Matches the naming convention used
/// by <see cref="ArchivePackager"/> so the PDF's <c>media/</c> link
/// targets always resolve to the same archive paths the user sees on disk.
/// </summary>
internal static class MediaFileNamer
{
    /// <summary>
    /// Drops the derivative names but keeps the same numbering and dedup, so primary names match
    /// ComputeWithDerivatives exactly.
    /// </summary>
    public static List<(string LocalFilePath, string ArchiveName)> Compute(
        IReadOnlyList<ExportAttachmentInfo> attachments)
        => ComputeWithDerivatives(attachments)
            .Select(p => (p.LocalFilePath, p.ArchiveName))
            .ToList();

    /// <summary>
    /// Computes pairs of (source path, primary archive name) plus an optional third
    /// "derivative" entry that names the PNG copy WeltaVio will emit alongside the
    /// primary for HEIC/HEIF/AVIF inputs (where <see cref="ImageProcessingHelpers.RequiresDerivative"/>
    /// returns true). When the source isn't a derivative input the third element is null.
    /// Derivative names are only returned for sources that exist on disk and don't collide
    /// with other already-assigned names — same dedup logic as the primary names.
    /// </summary>
    public static List<(string LocalFilePath, string ArchiveName, string? DerivativeArchiveName)>
        ComputeWithDerivatives(IReadOnlyList<ExportAttachmentInfo> attachments)
    {
        // Output order follows input order; skipped rows consume no counter value.
        var result = new List<(string, string, string?)>();
        // Case-insensitive so names differing only in case never collide on case-insensitive file
        // systems or in the archive.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The same source file listed twice yields one row; later duplicates are dropped, not
        // renamed.
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The counter keeps rising across rows, so the third kept file becomes 003_ even if
        // earlier names never clashed.
        int nameCounter = 1;

        foreach (var att in attachments)
        {
            // Missing files are skipped before naming, so they never take a number and the
            // numbering stays dense over files that exist.
            if (string.IsNullOrEmpty(att.LocalFilePath) || !File.Exists(att.LocalFilePath)) continue;
            if (!processed.Add(att.LocalFilePath)) continue;

            // The display file name wins over the on-disk name; the extension is taken from it
            // too.
            string sourceName = att.FileName ?? Path.GetFileName(att.LocalFilePath) ?? "file";
            string ext = Path.GetExtension(sourceName);
            string baseName = Path.GetFileNameWithoutExtension(sourceName);
            // D3 pads to three digits, e.g. 7 becomes 007; from 1000 on the prefix simply grows to
            // four digits.
            string archiveName = $"{nameCounter:D3}_{Sanitize(baseName)}{ext}";
            // A clash bumps the counter until free, and the bump carries into every later row.
            while (usedNames.Contains(archiveName))
            {
                nameCounter++;
                archiveName = $"{nameCounter:D3}_{Sanitize(baseName)}{ext}";
            }
            usedNames.Add(archiveName);

            string? derivativeName = null;
            if (ImageProcessingHelpers.RequiresDerivative(att.MimeType, sourceName))
            {
                string candidate = ImageProcessingHelpers.ToDerivativeArchiveName(archiveName);
                // Add doubles as the clash check; if the PNG name is taken, the row gets no
                // derivative rather than a renamed one.
                if (usedNames.Add(candidate) == true)
                {
                    derivativeName = candidate;
                }
            }

            result.Add((att.LocalFilePath, archiveName, derivativeName));
            // Advance after each kept row so the next file starts on a fresh prefix.
            nameCounter++;
        }

        return result;
    }

    /// <summary>
    /// Replaces only characters invalid in file names; separators count as invalid, so a base name
    /// cannot reach outside media/.
    /// </summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// One-pass mapping from export <c>media/</c>-relative target → envelope
    /// AttachmentId, derived from the same <see cref="ComputeWithDerivatives"/>
    /// output the renderer and packager use. Includes both the primary
    /// archive name and the derivative archive name when one exists, so a
    /// PNG sibling resolves to the same envelope id as its source
    /// HEIC/HEIF/AVIF original and an EPUB XHTML/bibliography rewrite can
    /// swap from a HEIC <c>&lt;img&gt;</c>/<c>&lt;a href&gt;</c> to the PNG
    /// in one lookup.
    /// </summary>
    /// <param name="attachments">
    /// The export request's attachment list. Only rows with a non-empty
    /// <see cref="ExportAttachmentInfo.LocalFilePath"/> AND a non-empty
    /// <see cref="ExportAttachmentInfo.AttachmentId"/> contribute to the
    /// map; the rest are skipped silently.
    /// </param>
    /// <returns>
    /// Dictionary keyed by export-relative target — e.g.
    /// <c>media/001_IMG_0001.heic</c> and
    /// <c>media/001_IMG_0001_view.png</c> map to the same envelope id —
    /// with a non-null <see cref="ExportAttachmentInfo.AttachmentId"/>
    /// value.
    /// </returns>
    internal static Dictionary<string, string> MapTargetsToAttachmentIds(
        IReadOnlyList<ExportAttachmentInfo> attachments)
    {
        // First build LocalFilePath → AttachmentId from the same wire rows
        // so the derivative path resolves too. Each ComputeWithDerivatives
        // row carries both the primary and the optional PNG sibling name,
        // sharing the source LocalFilePath; deriving from LocalFilePath
        // keeps both halves bound to the same AttachmentId.
        var idByLocalPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first AttachmentId seen for a path, matching the first-wins dedup in
        // ComputeWithDerivatives.
        foreach (var a in attachments)
        {
            if (string.IsNullOrEmpty(a.LocalFilePath)) continue;
            if (string.IsNullOrEmpty(a.AttachmentId)) continue;
            idByLocalPath.TryAdd(a.LocalFilePath, a.AttachmentId);
        }

        var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (localPath, archiveName, derivativeArchiveName) in ComputeWithDerivatives(attachments))
        {
            // Rows whose path had no AttachmentId are left out of the map entirely.
            if (!idByLocalPath.TryGetValue(localPath, out var attachmentId)) continue;
            // The export tree's media/ subfolder is the canonical sink for
            // attachment bytes; both the primary and the PNG sibling live
            // there (see ArchivePackager.PackageAsync(... derivativeCache)).
            mapping["media/" + archiveName] = attachmentId;
            if (derivativeArchiveName is not null)
            {
                mapping["media/" + derivativeArchiveName] = attachmentId;
            }
        }
        return mapping;
    }
}
