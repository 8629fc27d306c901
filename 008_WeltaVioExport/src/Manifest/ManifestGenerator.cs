using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Export.Manifest;

/// <summary>
/// Standalone JSON manifest at <c>&lt;name&gt;_manifest.json</c>
/// alongside the PDF. Mirrors the inline manifest content.
///
/// Also provides SHA-256 / MD5 hashing helpers used by
/// both this manifest and the archive <c>INTEGRITY.md</c>.
/// </summary>
public sealed class ManifestGenerator
{
    /// <summary>
    /// Shared with other manifest writers; null members are omitted, so optional sections vanish
    /// from the JSON instead of showing as null.
    /// </summary>
    internal static readonly JsonSerializerOptions ManifestSerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Opens the file for reading only; a missing file throws and the exception reaches the caller.
    /// </summary>
    public static async Task<string> ComputeFileSha256Async(
        string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lowercase hex, 64 characters for SHA-256, so sha256sum output compares with plain string
        // equality.
        return Convert.ToHexStringLower(hash);
    }

    public static async Task<string> ComputeBytesSha256Async(
        byte[] data, CancellationToken cancellationToken = default)
    {
        // Wraps the array without copying so the stream-based async hash with cancellation can be
        // used.
        using var ms = new MemoryStream(data);
        byte[] hash = await SHA256.HashDataAsync(ms, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    public static async Task<string> ComputeFileMd5Async(
        string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        // MD5 gives 32 hex characters; it is for identification only and never decides
        // verification.
        byte[] hash = await MD5.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    public static async Task<string> ComputeBytesMd5Async(
        byte[] data, CancellationToken cancellationToken = default)
    {
        using var ms = new MemoryStream(data);
        byte[] hash = await MD5.HashDataAsync(ms, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Convenience overload that builds a fresh AtomicFileWriter for each call.
    /// </summary>
    public static Task WriteManifestAsync(
        string manifestPath, ExportManifestData data,
        CancellationToken cancellationToken = default)
        => WriteManifestAsync(manifestPath, data, new AtomicFileWriter(), cancellationToken);

    /// <summary>
    /// Serialises <paramref name="data"/> and lands the bytes at
    /// <paramref name="manifestPath"/> via the staging+fsync+move discipline.
    /// Caller passes a
    /// pre-staged path; this method finalises it.
    /// </summary>
    public static async Task WriteManifestAsync(
        string manifestPath, ExportManifestData data, AtomicFileWriter atomicFileWriter,
        CancellationToken cancellationToken = default)
    {
        // Serialises the whole manifest in memory before writing, so a serialisation failure never
        // touches the target path.
        string json = JsonSerializer.Serialize(data, ManifestSerializerOptions);
        await atomicFileWriter.WriteAllTextAsync(manifestPath, json, cancellationToken);
    }

    /// <summary>
    /// Manifest path next to the PDF: same stem +
    /// "_manifest.json".
    /// </summary>
    public static string DeriveManifestPath(string pdfPath)
    {
        // A bare file name has no directory, and the empty string makes Combine return just the
        // manifest file name.
        string dir = Path.GetDirectoryName(pdfPath) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(pdfPath);
        // For example, out/case.pdf becomes out/case_manifest.json.
        return Path.Combine(dir, $"{stem}_manifest.json");
    }
}

public sealed class ExportManifestData
{
    /// <summary>
    /// Default is the UTC time at object creation in round-trip ISO 8601 form, not the time the
    /// file is written.
    /// </summary>
    public string ExportDate { get; init; } = DateTime.UtcNow.ToString("O");
    public string WeltaVioVersion { get; init; } = string.Empty;
    public DeviceProvenanceSection? DeviceProvenance { get; init; }
    public ConversationManifestSection[] Conversations { get; init; } = Array.Empty<ConversationManifestSection>();

    /// <summary>Authentic device-extracted attachment rows; these carry the integrity claim.</summary>
    public AttachmentManifestEntry[] Attachments { get; init; } = Array.Empty<AttachmentManifestEntry>();

    /// <summary>Generated PNG viewing copies; not part of the authenticity claim.</summary>
    public ViewingDerivativeEntry[] ViewingDerivatives { get; init; } = Array.Empty<ViewingDerivativeEntry>();

    /// <summary>
    /// Settable, unlike the init-only fields, so hashes and page count can be filled in after
    /// rendering finishes.
    /// </summary>
    public int? TotalPages { get; set; }
    public string? ContentSha256 { get; set; }
    public string? PdfSha256 { get; set; }

    /// <summary>
    /// Convenience identification hashes (MD5) for cross-controller
    /// production matching. Optional; null when not computed.
    /// MD5 is NOT used for verification — see the
    /// <see cref="VerificationInstructions"/> string for the formal split.
    /// </summary>
    public string? ContentMd5 { get; set; }
    public string? PdfMd5 { get; set; }

    /// <summary>Number of messages whose redactions hid every span. Null when no redactions were applied.</summary>
    public int? MessagesFullyRedacted { get; init; }

    /// <summary>Number of messages with at least one (but not all) span redacted.</summary>
    public int? MessagesPartiallyRedacted { get; init; }

    /// <summary>Total number of span redactions applied across the export.</summary>
    public int? TotalSpansRedacted { get; init; }

    /// <summary>
    /// This text is written into every manifest; keep it in step with how contentSha256 and
    /// pdfSha256 are actually computed.
    /// </summary>
    public string VerificationInstructions { get; init; } =
        "Two SHA-256 hashes are produced for this export and they verify different scopes:\n\n" +
        "1. contentSha256 covers the conversation pages only (the PDF without the appended Document " +
        "Integrity Manifest page). It is also printed on the inline manifest page so a reader can " +
        "recompute it from the same content they cite. To verify, re-render the conversation pages " +
        "with the same template and recompute SHA-256; the value must match.\n\n" +
        "2. pdfSha256 covers the entire PDF file on disk, including the appended manifest page. " +
        "To verify, run `sha256sum <file.pdf>` (or platform equivalent) and compare to the value in " +
        "this manifest.json. A mismatch indicates the file has been modified since export.\n\n" +
        "Both hashes can be recomputed independently. They are not signed: this is a verifiable, " +
        "tamper-evident archive, not a cryptographically certified one.\n\n" +
        "contentMd5 and pdfMd5 are supplied only because some legacy intake and discovery systems " +
        "index on MD5. MD5 is not collision-resistant and is NOT a verification primitive here: " +
        "verification is decided by SHA-256 alone. A SHA-256 mismatch means the file has been " +
        "modified, regardless of whether the MD5 values agree.\n\n" +
        "Attachment hashes are split into two sections. \"attachments\" lists the authentic " +
        "device-extracted bytes — these are the integrity claim. \"viewingDerivatives\" lists PNG " +
        "copies WeltaVio generated for HEIC/HEIF/AVIF originals so they render in browsers; their " +
        "hashes let a reader detect tampering on the derivative bytes but they are NOT part of the " +
        "authenticity claim. Each derivative names the source it was generated from via " +
        "derivedFromLocator and derivedFromFileName, so a forensic reader can verify the chain back to " +
        "the original.";
}

public sealed class DeviceProvenanceSection
{
    public string DeviceName { get; init; } = string.Empty;
    public string Udid { get; init; } = string.Empty;
    public string? SerialNumber { get; init; }
    public string? BackupDate { get; init; }
}

public sealed class ConversationManifestSection
{
    public string ConversationName { get; init; } = string.Empty;
    public int MessageCount { get; init; }
    public string? DateRangeStart { get; init; }
    public string? DateRangeEnd { get; init; }
    public string? EntitlementCutoff { get; init; }
    public int? MessagesWithheldByEntitlement { get; init; }
}

/// <summary>
/// Per-attachment provenance row recorded in <c>manifest.json</c>.
/// </summary>
public sealed class AttachmentManifestEntry
{
    public string FileName { get; init; } = string.Empty;
    public string? Locator { get; init; }
    public long FileSize { get; init; }
    public string? MimeType { get; init; }
    public string? Sha256 { get; init; }
}

/// <summary>
/// Viewing derivative provenance entry. Distinct from
/// <see cref="AttachmentManifestEntry"/>: the entry describes a generated PNG
/// (a convenience copy) rather than an authentic device-extracted attachment.
/// </summary>
public sealed class ViewingDerivativeEntry
{
    /// <summary>
    /// The source attachment the derivative was generated from. This is the
    /// authoritative chain-of-custody link — a forensic reader resolves the source
    /// via this locator back to the authentic bytes in the "attachments" section.
    /// </summary>
    public string? DerivedFromLocator { get; init; }

    /// <summary>
    /// The source attachment's original file name, for human readability.
    /// </summary>
    public string DerivedFromFileName { get; init; } = string.Empty;

    /// <summary>
    /// The derivative's file name as it appears in the export package. MUST be
    /// inferably related to <see cref="DerivedFromFileName"/> (forensic auditor
    /// requirement).
    /// </summary>
    public string FileName { get; init; } = string.Empty;

    public long FileSize { get; init; }
    /// <summary>
    /// Defaults to PNG because every derivative produced here is a PNG conversion.
    /// </summary>
    public string MimeType { get; init; } = "image/png";
    public string? Sha256 { get; init; }

    /// <summary>
    /// Identifier for the generator that produced the derivative, e.g.
    /// <c>WeltaVioImageProcessor (ImageSharp 2.1.10; Heic 2.2.4)</c>.
    /// </summary>
    public string? GeneratedBy { get; init; }
}
