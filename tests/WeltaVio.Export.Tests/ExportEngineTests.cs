/*
 * Drives the export engine end to end through the Exports helpers, then reads the PDF text, JSON
 * manifest, media folder and zip back. The tests cover a single export with Bates numbering and a
 * hashed manifest, and archive bundles with redaction and a shared image. They also cover combined
 * and separate batches, link previews, preview rendering into a stream, licence stamping, and the
 * denied, cancelled and failing-snapshot paths. Conversation yields three messages and two
 * attachments, an image and a text note, in that order.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WeltaVio.Core.Interfaces.Export;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Redaction;
using static WeltaVio.Export.Tests.Exports;

namespace WeltaVio.Export.Tests;

public class ExportEngineTests
{
    /// <summary>
    /// Header and footer tokens are filled from the template. The Bates prefix and start of 100
    /// give "ABC-000100": the prefix, a hyphen and six zero-padded digits.
    /// </summary>
    private static ExportTemplate LegalTemplate() => new()
    {
        HeaderCenter = "Case {CaseNumber}",
        FooterCenter = "{BatesNumber}",
        CaseNumber = "24-cv-001",
        BatesNumbering = true,
        BatesPrefix = "ABC",
        BatesStartNumber = 100,
        ManifestMode = ManifestMode.ManifestWithHashes,
        IncludeFullResAttachments = true,
        EmbedImageThumbnails = true,
    };

    /// <summary>
    /// Lowercase hex, so it compares exactly with the manifest's hash strings.
    /// </summary>
    private static string Sha256Of(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task Export_writes_the_conversation_in_order_with_tokens_manifest_media_and_snapshot()
    {
        var dir = TempDir();
        var request = Conversation(dir, LegalTemplate());
        var snapshots = new RecordingSnapshotWriter();

        var result = await Engine(snapshots).ExportAsync(request);

        Assert.Equal(request.OutputPath, result.OutputPath);
        Assert.Equal(3, result.TotalMessagesAttempted);
        Assert.Empty(result.Failures);
        // No "<output>.staging" file may be left beside the output after a successful export.
        Assert.False(File.Exists(result.OutputPath + ".staging"));

        var pages = PageTexts(result.OutputPath);
        var content = pages[0];
        // The final non-negative check matters because IndexOf returns -1, and a missing first
        // message would otherwise still pass the ordering checks.
        Assert.True(content.IndexOf("First hello") < content.IndexOf("Second reply")
            && content.IndexOf("Second reply") < content.IndexOf("Third goodbye") && content.IndexOf("First hello") >= 0);
        Assert.Contains("Alice", content);
        Assert.Contains("Case 24-cv-001", content);
        // The header shows the date range from the first message's day to the last one's.
        Assert.Contains("2024-03-01 to 2024-03-03", content);
        Assert.Contains("ABC-000100", content);
        // The footer counts every page of the document, including the manifest page.
        Assert.Contains($"Page 1 of {pages.Length}", content);
        // No licence: the free-tier notice is stamped on the conversation pages.
        Assert.Contains("WeltaVio Free", content);
        Assert.Contains(pages, p => p.Contains("Document Integrity Manifest"));

        var outDir = Path.GetDirectoryName(result.OutputPath)!;
        // The manifest sits beside the PDF and is named after the chat with "_manifest.json".
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "Alice_manifest.json")));
        var entries = manifest.RootElement.GetProperty("attachments").EnumerateArray()
            .Select(a => (a.GetProperty("fileName").GetString()!, a.GetProperty("sha256").GetString()!)).ToList();
        // Entries follow attachment order, each hashed from its source file.
        Assert.Equal(new[] { ("IMG_0001.png", Sha256Of(request.Attachments[0].LocalFilePath!)), ("note.txt", Sha256Of(request.Attachments[1].LocalFilePath!)) }, entries);
        // The manifest holds the hash of the published PDF, so it matches the file exactly as
        // written to disk.
        Assert.Equal(Sha256Of(result.OutputPath), manifest.RootElement.GetProperty("pdfSha256").GetString());

        // Copied media get a three-digit running index prefix, starting at 001.
        Assert.True(File.Exists(Path.Combine(outDir, "media", "001_IMG_0001.png")));
        Assert.True(File.Exists(Path.Combine(outDir, "media", "002_note.txt")));
        // One snapshot with the view and export IDs and the Bates range, written as first and last
        // number joined by a hyphen; both are 100 here.
        Assert.Equal(("view-1", "export-1", (string?)"ABC-000100-ABC-000100"), Assert.Single(snapshots.Calls));
    }

    [Fact]
    public async Task Bundle_export_publishes_one_zip_holding_pdf_media_and_manifest_without_redacted_text()
    {
        var dir = TempDir();
        // Message m2 is redacted whole.
        var request = Conversation(dir, LegalTemplate(), packageInArchive: true,
            new Dictionary<string, EffectiveRedactionSet> { ["m2"] = new("m2", WholeMessageRedacted: true, []) });

        var result = await Engine().ExportAsync(request);

        Assert.Equal(request.OutputPath, result.OutputPath);
        // In bundle mode the zip takes the output path and no loose PDF is left beside it.
        Assert.False(File.Exists(Path.ChangeExtension(result.OutputPath, ".pdf")));
        using var zip = ZipFile.OpenRead(result.OutputPath);
        Assert.Equal(new[] { "Alice.pdf", "manifest.json", "media/001_IMG_0001.png", "media/002_note.txt" },
            zip.Entries.Select(e => e.FullName).Order().ToArray());
        using (var pdf = new MemoryStream())
        {
            using (var entry = zip.GetEntry("Alice.pdf")!.Open()) await entry.CopyToAsync(pdf);
            pdf.Position = 0;
            var text = string.Join(" ", PageTexts(pdf));
            Assert.Contains("Third goodbye", text);
            // The redacted message's text is gone while the others remain.
            Assert.DoesNotContain("Second reply", text);
            Assert.Contains("nnnn", text);
        }
        using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        Assert.Equal("Alice.pdf", manifest.RootElement.GetProperty("pdfFileName").GetString());
        // The manifest inside the zip refers to media by their paths within the archive.
        Assert.Equal(new[] { "media/001_IMG_0001.png", "media/002_note.txt" },
            manifest.RootElement.GetProperty("mediaFiles").EnumerateArray().Select(m => m.GetProperty("archivePath").GetString()).ToArray());
    }

    [Fact]
    public async Task Bundle_export_packages_an_image_that_two_messages_share()
    {
        var dir = TempDir();
        var request = Conversation(dir, LegalTemplate(), packageInArchive: true);
        var image = request.Attachments[0];
        var shared = new ExportRequest
        {
            Template = request.Template, Chat = request.Chat, Messages = request.Messages, ContactsById = request.ContactsById,
            OutputPath = request.OutputPath, PackageInArchive = true,
            Attachments = [image, new ExportAttachmentInfo { AttachmentId = "a3", MessageId = "m2", FileName = image.FileName,
                MimeType = image.MimeType, FileSize = image.FileSize, LocalFilePath = image.LocalFilePath }],
        };

        using var zip = ZipFile.OpenRead((await Engine().ExportAsync(shared)).OutputPath);
        // The shared image is still packaged under its first index.
        Assert.Contains(zip.Entries, e => e.FullName == "media/001_IMG_0001.png");
    }

    [Fact]
    public async Task Batch_export_writes_one_combined_pdf_or_one_pdf_per_conversation()
    {
        var dir = TempDir();
        var template = new ExportTemplate();
        SingleConversationExport Conv(string name, string id) => new()
        {
            Chat = new Chat { ChatId = id, DisplayName = name },
            Messages = [Msg(id + "-1", 1, name + " opens", id), Msg(id + "-2", 2, name + " closes", id)],
            Attachments = [],
            ContactsById = new Dictionary<string, ExportContactInfo>(),
        };
        // Each mode writes into its own subfolder, so the two batches cannot collide.
        BatchExportRequest Batch(BatchOutputMode mode) => new()
        {
            Template = template, Conversations = [Conv("Bob", "b"), Conv("Carol", "c")],
            OutputFolder = Path.Combine(dir, mode.ToString()), OutputMode = mode,
        };

        var combined = await Engine().ExportBatchAsync(Batch(BatchOutputMode.CombinedPdf));
        // One result per conversation, all pointing at the same combined file.
        Assert.Equal(2, combined.Count);
        Assert.Single(combined.Select(r => r.OutputPath).Distinct());
        var text = string.Join(" ", PageTexts(combined[0].OutputPath));
        // Conversations follow the batch order, and messages keep their order within each
        // conversation.
        Assert.True(text.IndexOf("Bob opens") < text.IndexOf("Bob closes") && text.IndexOf("Bob closes") < text.IndexOf("Carol opens"));

        var separate = await Engine().ExportBatchAsync(Batch(BatchOutputMode.SeparatePdfs));
        // Files are named from the display names. Carol's PDF holds none of Bob's text.
        Assert.Equal(new[] { "Bob.pdf", "Carol.pdf" }, separate.Select(r => Path.GetFileName(r.OutputPath)).ToArray());
        Assert.Contains("Carol closes", PageTexts(separate[1].OutputPath)[0]);
        Assert.DoesNotContain("Bob", PageTexts(separate[1].OutputPath)[0]);
    }

    [Fact]
    public async Task Separate_batch_keeps_both_conversations_that_share_a_name()
    {
        SingleConversationExport Conv(string id, string text) => new()
        {
            Chat = new Chat { ChatId = id, DisplayName = "Bob" }, Messages = [Msg(id + "-1", 1, text, id)],
            Attachments = [], ContactsById = new Dictionary<string, ExportContactInfo>(),
        };

        var results = await Engine().ExportBatchAsync(new BatchExportRequest
        {
            Template = new ExportTemplate(), Conversations = [Conv("b1", "First Bob"), Conv("b2", "Second Bob")],
            OutputFolder = TempDir(), OutputMode = BatchOutputMode.SeparatePdfs,
        });

        // Both chats share one display name, yet each PDF keeps its own text, so the second did
        // not overwrite the first.
        Assert.Contains("First Bob", PageTexts(results[0].OutputPath)[0]);
        Assert.Contains("Second Bob", PageTexts(results[1].OutputPath)[0]);
    }

    [Fact]
    public async Task A_message_with_a_link_preview_keeps_its_text()
    {
        var dir = TempDir();
        // A3 landscape leaves the bubble wide enough for the 220pt preview card.
        var request = new ExportRequest
        {
            Template = new ExportTemplate { IncludeLinkPreviews = true, PageSize = PageSize.A3, Orientation = Orientation.Landscape },
            Chat = new Chat { ChatId = "chat-1", DisplayName = "Alice" },
            Messages = [new Message { MessageId = "m1", ChatId = "chat-1", Content = "Dinner spot https://example.com/menu",
                MessageDate = new DateTime(2024, 3, 1), LinkPreviewTitle = "Menu", LinkPreviewSiteName = "Example" }],
            Attachments = [], ContactsById = new Dictionary<string, ExportContactInfo>(), OutputPath = Path.Combine(dir, "Alice.pdf"),
        };

        var result = await Engine().ExportAsync(request);
        // The message text stays on the page alongside the preview card.
        Assert.Contains("Dinner spot", PageTexts(result.OutputPath)[0]);
    }

    [Fact]
    public async Task Preview_stamps_every_page_unless_the_request_suppresses_it()
    {
        var dir = TempDir();
        var template = LegalTemplate();
        template.IncludeAffidavitCoverPage = true;
        var request = Conversation(dir, template);

        using var preview = new MemoryStream();
        var info = await Engine().RenderToStreamAsync(request, preview, isPreview: true);
        preview.Position = 0;
        var pages = PageTexts(preview);

        Assert.Equal(3, info.TotalMessagesAttempted);
        Assert.All(pages, p => Assert.Contains("PREVIEW", p));
        // With no final file yet, the cover page shows this text where a hash would go.
        Assert.Contains(pages, p => p.Contains("hash computed at export time"));
        // The free-tier notice is kept off preview pages so the two stamps do not stack.
        Assert.DoesNotContain(pages, p => p.Contains("WeltaVio Free"));
        // Previewing writes nothing to disk and does not even create the output folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(request.OutputPath)));

        var suppressed = new ExportRequest
        {
            Template = template, Chat = request.Chat, Messages = request.Messages, Attachments = request.Attachments,
            ContactsById = request.ContactsById, OutputPath = request.OutputPath, SuppressPreviewWatermark = true,
        };
        using var clean = new MemoryStream();
        await Engine().RenderToStreamAsync(suppressed, clean, isPreview: true);
        clean.Position = 0;
        // SuppressPreviewWatermark alone removes the stamp, with the same template and messages as
        // before.
        Assert.DoesNotContain(PageTexts(clean), p => p.Contains("PREVIEW"));
    }

    [Fact]
    public async Task A_honoured_licence_names_the_licensee_instead_of_the_free_notice()
    {
        var dir = TempDir();
        // A licence that expires in 30 days is honoured and prints the licensee's name.
        var licensed = await Engine(licence: new LicenseEntitlement(LicenseTier.Complete, DateTime.UtcNow.AddDays(30), "c-1", "Acme LLP"))
            .ExportAsync(Conversation(dir, new ExportTemplate()));
        var text = PageTexts(licensed.OutputPath)[0];
        Assert.Contains("Licensed to Acme LLP", text);
        Assert.DoesNotContain("WeltaVio Free", text);

        // Past its grace period the licence no longer counts.
        var lapsed = await Engine(licence: new LicenseEntitlement(LicenseTier.Complete, DateTime.UtcNow.AddDays(-60), "c-1", "Acme LLP"))
            .ExportAsync(Conversation(TempDir(), new ExportTemplate()));
        text = PageTexts(lapsed.OutputPath)[0];
        Assert.DoesNotContain("Acme LLP", text);
        Assert.Contains("WeltaVio Free", text);
    }

    private sealed class DenyingEntitlement : IExportEntitlement
    {
        /// <summary>
        /// Refuses every export, whichever request it is given.
        /// </summary>
        public Task<bool> IsExportAllowedAsync(ExportRequest request, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> IsAnyExportAllowedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    }

    [Fact]
    public async Task Denied_cancelled_and_snapshot_failing_exports()
    {
        var dir = TempDir();
        var request = Conversation(dir, LegalTemplate());
        var outDir = Path.GetDirectoryName(request.OutputPath)!;

        await Assert.ThrowsAsync<ExportNotAllowedException>(() => Engine(entitlement: new DenyingEntitlement()).ExportAsync(request));
        await Assert.ThrowsAsync<ExportNotAllowedException>(() => Engine(entitlement: new DenyingEntitlement()).RenderToStreamAsync(request, new MemoryStream(), true));
        // Both the export and the stream render are refused before the output folder is created.
        Assert.False(Directory.Exists(outDir));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Engine().ExportAsync(request, null, new CancellationToken(true)));
        // GetFiles would throw if the folder were missing, so a cancelled export leaves the folder
        // in place but empty.
        Assert.Empty(Directory.GetFiles(outDir));

        // The snapshot is best-effort: the artifact stays when the writer fails.
        var failing = new RecordingSnapshotWriter(fail: true);
        var result = await Engine(failing).ExportAsync(request);
        // The failing writer was still called once, and its failure did not undo the published
        // file.
        Assert.Single(failing.Calls);
        Assert.True(File.Exists(result.OutputPath));
    }
}
