/*
 * Provides the fixtures the export tests share: temporary folders, a PDF engine built with the
 * same collaborators as the service, a fixed three-message conversation with real attachment
 * files, helpers that read PDF text per page, and a snapshot writer that records its calls. The
 * static constructor sets the QuestPDF licence before any member of Exports is first used, so
 * tests that only call Msg or Conversation still trigger it. Conversation writes its files into a
 * folder from TempDir, and the output path points into an "out" subfolder of the same folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;
using WeltaVio.Core.Interfaces.Export;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Export.Packaging;

namespace WeltaVio.Export.Tests;

/// <summary>A conversation made in the test, and the engine built as the service builds it.</summary>
internal static class Exports
{
    /// <summary>
    /// A static constructor runs once, before the first use of any member, so the licence is set
    /// before any engine or document is built.
    /// </summary>
    static Exports()
    {
        // The same line the service runs at its start.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
    }

    internal static string TempDir()
    {
        // A new GUID in each name gives every call its own folder, so tests running in parallel
        // don't share files. Nothing here deletes these folders.
        var dir = Path.Combine(Path.GetTempPath(), "weltavio-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Without a licence source the tier is Free, as on a machine without a licence.</summary>
    internal static PdfExportEngine Engine(IRedactionSnapshotWriter? snapshots = null, IExportEntitlement? entitlement = null,
        LicenseEntitlement? licence = null)
        => new(NullLogger<PdfExportEngine>.Instance, new ArchivePackager(), entitlement, snapshots,
            new LicenseAggregator(licence is null ? [] : [new FixedLicenseSource(licence)], NullLogger<LicenseAggregator>.Instance), null);

    /// <summary>
    /// A licence source that returns the same entitlement on every call. Engine adds it only when a
    /// licence is passed, so the aggregator otherwise has no sources at all.
    /// </summary>
    private sealed class FixedLicenseSource(LicenseEntitlement entitlement) : ILicenseSource
    {
        public LicenseEntitlement? TryGetEntitlement() => entitlement;
    }

    /// <summary>
    /// The day must be valid for March 2024 (1 to 31), or the DateTime constructor throws. Even
    /// days are marked as sent and odd days as received, so a sequence of days alternates the two
    /// sides.
    /// </summary>
    internal static Message Msg(string id, int day, string text, string chatId = "chat-1") => new()
    {
        MessageId = id, ChatId = chatId, Content = text, MessageDate = new DateTime(2024, 3, day, 9, 30, 0), IsSent = day % 2 == 0,
    };

    /// <summary>Three messages; m1 carries a PNG, m3 a text file.</summary>
    internal static ExportRequest Conversation(string dir, ExportTemplate template, bool packageInArchive = false,
        IReadOnlyDictionary<string, EffectiveRedactionSet>? redactions = null)
    {
        var png = Path.Combine(dir, "IMG_0001.png");
        // An 8 × 8 red PNG is written and disposed before the request is built. The same path
        // serves below as both the file and its thumbnail.
        using (var image = new Image<Rgba32>(8, 8, Color.Red)) image.SaveAsPng(png);
        var txt = Path.Combine(dir, "note.txt");
        File.WriteAllText(txt, "attached note");
        // The output file name depends on packageInArchive: Alice.zip when the export is packaged,
        // Alice.pdf otherwise.
        return new ExportRequest
        {
            Template = template,
            Chat = new Chat { ChatId = "chat-1", DisplayName = "Alice" },
            Messages = [Msg("m1", 1, "First hello"), Msg("m2", 2, "Second reply"), Msg("m3", 3, "Third goodbye")],
            Attachments =
            [
                new ExportAttachmentInfo { AttachmentId = "a1", MessageId = "m1", FileName = "IMG_0001.png", MimeType = "image/png", FileSize = new FileInfo(png).Length, LocalFilePath = png, ThumbnailPath = png },
                new ExportAttachmentInfo { AttachmentId = "a2", MessageId = "m3", FileName = "note.txt", MimeType = "text/plain", FileSize = new FileInfo(txt).Length, LocalFilePath = txt },
            ],
            ContactsById = new Dictionary<string, ExportContactInfo>(),
            OutputPath = Path.Combine(dir, "out", packageInArchive ? "Alice.zip" : "Alice.pdf"),
            PackageInArchive = packageInArchive,
            ViewId = "view-1",
            ExportId = "export-1",
            EffectiveRedactions = redactions,
        };
    }

    /// <summary>
    /// Opens the PDF with PdfPig and returns the text of each page, in page order.
    /// </summary>
    internal static string[] PageTexts(Stream pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().Select(p => p.Text).ToArray();
    }

    internal static string[] PageTexts(string path)
    {
        // The file stream is disposed after its text has been read.
        using var stream = File.OpenRead(path);
        return PageTexts(stream);
    }
}

/// <summary>
/// Records each snapshot request as a (view, export, Bates range) tuple so tests can check what the
/// engine asked for. When fail is true the call still records first and then throws.
/// </summary>
internal sealed class RecordingSnapshotWriter(bool fail = false) : IRedactionSnapshotWriter
{
    public List<(string ViewId, string ExportId, string? Bates)> Calls { get; } = new();

    public Task SnapshotAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default)
    {
        Calls.Add((viewId, exportId, batesRange));
        // The exception is thrown by the call itself, not stored in a returned task, so a caller
        // sees it as soon as it calls.
        return fail ? throw new InvalidOperationException("View not found") : Task.CompletedTask;
    }
}
