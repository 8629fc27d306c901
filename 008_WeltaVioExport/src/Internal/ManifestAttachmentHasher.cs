using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Manifest;
using WeltaVio.Export.Packaging;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Builds the <see cref="AttachmentManifestEntry"/> and
/// <see cref="ViewingDerivativeEntry"/> lists for a manifest section. In preview
/// mode, hashes are replaced by a placeholder text. Otherwise they are content
/// hashes of the source files and of the derivative bytes.
/// </summary>
internal static class ManifestAttachmentHasher
{
    /// <summary>
    /// One entry per manifest-eligible attachment, plus one viewing-derivative
    /// entry for each attachment that has a derivative.
    /// </summary>
    /// <param name="request">Post-gating export request.</param>
    /// <param name="derivativeCache">Derivative output cache (keyed by source path).</param>
    /// <param name="isPreview">When true, placeholder hashes are written instead of real ones.</param>
    /// <param name="cancellationToken">Cooperative-cancellation token (full-file hashing is O(n) I/O).</param>
    internal static async Task<Result> BuildAsync(
        ExportRequest request,
        IReadOnlyDictionary<string, byte[]> derivativeCache,
        bool isPreview,
        CancellationToken cancellationToken)
    {
        var attachments = new List<AttachmentManifestEntry>();
        var derivatives = new List<ViewingDerivativeEntry>();
        // Entries are built only for sidecar manifests that include full-resolution attachments;
        // otherwise both lists come back empty.
        if (request.Template.ManifestMode == ManifestMode.Sidecar && request.Template.IncludeFullResAttachments)
        {
            var manifestAttachments = FilterAttachmentsForManifest(request);
            // The manifest hashes the SOURCE file bytes. The derivative entries below
            // hash the derivative bytes instead, so their SHA-256 differs by construction.
            // Locators come from the same MediaFileNamer pass over the same filtered
            // attachment list as the per-message renderer. When the template hides
            // locators, an empty map is used instead.
            var localFileMappings = MediaFileNamer.ComputeWithDerivatives(
                ExportAttachmentFilter.ApplyMessageFilter(request));
            var locatorByPath = request.Template.ShowAttachmentLocators
                ? ExportLocatorFormatter.BuildLocatorMap(localFileMappings)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var derivativeNameByPath = localFileMappings
                .Where(p => p.DerivativeArchiveName is not null)
                .ToDictionary(
                    p => p.LocalFilePath,
                    p => p.DerivativeArchiveName!,
                    StringComparer.OrdinalIgnoreCase);
            // In preview mode every sha256 holds a placeholder text instead of null.
            var weltaVioVersion = request.DeviceProvenance?.WeltaVioVersion ?? string.Empty;
            // Entries follow the order returned by FilterAttachmentsForManifest, which is the
            // namer's mapping order.
            foreach (var att in manifestAttachments)
            {
                // Full-file hashing of the source file when no stored hash is available.
                string? sha256 = isPreview
                    ? "(preview — hash computed at export time)"
                    : att.Sha256Hash;
                // In preview the placeholder is never null, so no file is read. Outside preview a
                // file is hashed only when no stored hash exists and the file is present;
                // otherwise Sha256 stays null.
                if (sha256 is null && att.LocalFilePath is not null && File.Exists(att.LocalFilePath))
                {
                    sha256 = await global::WeltaVio.Export.Manifest.ManifestGenerator
                        .ComputeFileSha256Async(att.LocalFilePath, cancellationToken);
                }
                string? locator = null;
                // The locator stays null for attachments without a path, for paths absent from the
                // map, and always when the template hides locators.
                if (att.LocalFilePath is not null)
                    locatorByPath.TryGetValue(att.LocalFilePath, out locator);
                attachments.Add(new AttachmentManifestEntry
                {
                    Locator = locator,
                    FileName = att.FileName ?? "unnamed",
                    FileSize = att.FileSize,
                    MimeType = att.MimeType,
                    Sha256 = sha256
                });
                // Viewing-derivative entry, only for attachments the namer gave a
                // derivative name.
                if (att.LocalFilePath is null)
                    continue;
                // Only attachments the namer gave a derivative name get a derivative entry; the
                // attachment entry above is added either way.
                if (!derivativeNameByPath.TryGetValue(att.LocalFilePath, out var derivativeArchiveName))
                    continue;
                string? derivativeSha = null;
                long derivativeSize;
                if (isPreview)
                {
                    derivativeSha = "(preview — hash computed at export time)";
                    // The derivative is not decoded during preview, so the source
                    // attachment's size is reported instead.
                    derivativeSize = att.FileSize;
                }
                else
                {
                    // If the cache misses, the derivative is converted again from the source file
                    // so the hash covers the same PNG bytes.
                    if (!derivativeCache.TryGetValue(att.LocalFilePath, out var derivativeBytes))
                        derivativeBytes = ImageProcessingHelpers.DerivativeFileToPng(att.LocalFilePath);
                    // If conversion yields null, the derivative entry is dropped, while the source
                    // attachment entry has already been recorded.
                    if (derivativeBytes is null)
                        continue;
                    derivativeSha = await global::WeltaVio.Export.Manifest.ManifestGenerator
                        .ComputeBytesSha256Async(derivativeBytes, cancellationToken);
                    derivativeSize = derivativeBytes.Length;
                }
                derivatives.Add(new ViewingDerivativeEntry
                {
                    DerivedFromLocator = locator,
                    DerivedFromFileName = att.FileName ?? "unnamed",
                    FileName = derivativeArchiveName,
                    FileSize = derivativeSize,
                    MimeType = "image/png",
                    Sha256 = derivativeSha,
                    GeneratedBy = string.IsNullOrEmpty(weltaVioVersion)
                        ? "WeltaVio"
                        : "WeltaVio " + weltaVioVersion
                });
            }
        }
        // Both lists are empty, not null, when the manifest gate above is not met.
        return new Result(attachments, derivatives);
    }

    /// <summary>Attachment entries and viewing-derivative entries of a manifest section.</summary>
    internal sealed record Result(
        IReadOnlyList<AttachmentManifestEntry> Attachments,
        IReadOnlyList<ViewingDerivativeEntry> Derivatives);

    /// <summary>
    /// Filters the collected attachment list down to the attachments that
    /// <see cref="MediaFileNamer"/> assigns a file to, in the namer's order.
    /// </summary>
    private static IReadOnlyList<ExportAttachmentInfo> FilterAttachmentsForManifest(ExportRequest request)
    {
        // Same source list as the per-message rendering path; MediaFileNamer.Compute
        // decides which of these survive.
        var combined = ExportAttachmentFilter.ApplyMessageFilter(request);
        // An empty input skips the namer call.
        if (combined.Count == 0)
            return Array.Empty<ExportAttachmentInfo>();
        var mappings = MediaFileNamer.Compute(combined);
        if (mappings.Count == 0)
            return Array.Empty<ExportAttachmentInfo>();
        // The first attachment for each source path wins; one entry is emitted per
        // surviving mapping.
        var byPath = new Dictionary<string, ExportAttachmentInfo>(StringComparer.OrdinalIgnoreCase);
        // Attachments with a null or empty path never enter the map, so they can never match a
        // mapping and never appear in the manifest.
        foreach (var att in combined)
        {
            // TryAdd keeps the first attachment seen for a path, comparing paths
            // case-insensitively; later duplicates are ignored.
            if (!string.IsNullOrEmpty(att.LocalFilePath))
                byPath.TryAdd(att.LocalFilePath!, att);
        }
        var result = new List<ExportAttachmentInfo>(mappings.Count);
        foreach (var mapping in mappings)
        {
            // A mapping whose source path has no collected attachment is skipped rather than
            // producing an empty entry.
            if (byPath.TryGetValue(mapping.LocalFilePath, out var att))
                result.Add(att);
        }
        return result;
    }
}
