/*
 * Checks the export library's rules that can be tested without reading a rendered PDF: Bates and
 * exhibit numbering, token replacement, message chunking and slicing, page-margin clamping,
 * attachment filtering and attachment locators. Most tests build their input through Request,
 * which fixes the chat as "chat-1" named "Alice" and lets each test vary only the messages,
 * attachments, template and date window. Messages come from the shared Msg helper, so a message on
 * day N is dated 2024-03-N at 09:30. The last test uses Conversation, which writes its two
 * attachment files into a fresh temporary folder.
 */
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Documents;
using WeltaVio.Export.Internal;
using WeltaVio.Export.Packaging;
using WeltaVio.Export.RenderPlan.Builders;
using WeltaVio.Export.Rendering;
using WeltaVio.Export.Utilities;
using static WeltaVio.Export.Tests.Exports;

namespace WeltaVio.Export.Tests;

public class ExportRuleTests
{
    /// <summary>
    /// Builds a request for one chat named "Alice", which feeds the {ConversationName} token. There
    /// are no contacts, and a default template is used unless one is passed. The output path is a
    /// placeholder because none of these rules write a file.
    /// </summary>
    private static ExportRequest Request(IReadOnlyList<Message> messages, IReadOnlyList<ExportAttachmentInfo>? attachments = null,
        ExportTemplate? template = null, DateTime? from = null, DateTime? to = null) => new()
    {
        Template = template ?? new ExportTemplate(),
        Chat = new Chat { ChatId = "chat-1", DisplayName = "Alice" },
        Messages = messages,
        Attachments = attachments ?? [],
        ContactsById = new Dictionary<string, ExportContactInfo>(),
        OutputPath = "unused.pdf",
        FilterFrom = from,
        FilterTo = to,
    };

    [Fact]
    public void Bates_and_exhibit_numbers()
    {
        // Format takes the prefix, the number, the pad width and the separator. Here 7 is padded
        // to four digits, giving 0007, and only the separator between prefix and digits changes
        // across the next three lines.
        Assert.Equal("ABC-0007", BatesFormatter.Format("ABC", 7, 4, BatesSeparator.Hyphen));
        Assert.Equal("ABC_0007", BatesFormatter.Format("ABC", 7, 4, BatesSeparator.Underscore));
        Assert.Equal("ABC0007", BatesFormatter.Format("ABC", 7, 4, BatesSeparator.None));
        // A number with more digits than the pad width is written out in full: nine digits with
        // width 8 are kept, not cut.
        Assert.Equal("ABC-123456789", BatesFormatter.Format("ABC", 123456789, 8, BatesSeparator.Hyphen));

        // Width is held to 2..8 and a start below 1 becomes 1; Next advances, ForPage does not.
        var narrow = new BatesFormatter(new ExportTemplate { BatesPrefix = "X", BatesPaddingWidth = 1, BatesStartNumber = 0 });
        // Width 1 is raised to 2 and start 0 is raised to 1, so page 1 maps to X-01. ForPage reads
        // the number without moving the counter.
        Assert.Equal("X-01", narrow.ForPage(1));
        // Next returns the current number and then advances, so the first call repeats ForPage(1)
        // and the second gives X-02.
        Assert.Equal("X-01", narrow.Next());
        Assert.Equal("X-02", narrow.Next());
        // Width 12 is cut down to 8, and the constructor's start override of 5 takes the place of
        // the template's start number, giving X-00000005.
        var wide = new BatesFormatter(new ExportTemplate { BatesPrefix = "X", BatesPaddingWidth = 12 }, startNumberOverride: 5);
        Assert.Equal("X-00000005", wide.Next());

        // The case number loses its hyphens and is upper-cased: 24-cv-001 becomes 24CV001.
        Assert.Equal("Exhibit 24CV001", new ExhibitNumberFormatter(new ExportTemplate { CaseNumber = "24-cv-001" }).Format());
        // When nothing is left after stripping, as with "--/--", the designation falls back to
        // "A".
        Assert.Equal("A", new ExhibitNumberFormatter(new ExportTemplate { CaseNumber = "--/--" }).Designation);
        // Two blank arguments also fall back to the designation A.
        Assert.Equal("Exhibit A", new ExhibitNumberFormatter(" ", " ").Format());
    }

    [Fact]
    public void Token_replacement_keeps_page_and_bates_tokens_for_later_passes()
    {
        // The two messages are on days 1 and 4, which gives the date range asserted below; the
        // template supplies only the case number.
        var request = Request([Msg("m1", 1, "a"), Msg("m2", 4, "b")], template: new ExportTemplate { CaseNumber = "24-cv-001" });
        var replacer = new ExportTokenReplacer(TokenValues.FromRequest(request));

        // {DeviceName} has no value in this request, so it becomes an empty string rather than
        // staying as a literal token.
        Assert.Equal("Alice | 2024-03-01 to 2024-03-04 | 2 | 24-cv-001 | ",
            replacer.Replace("{ConversationName} | {DateRange} | {MessageCount} | {CaseNumber} | {DeviceName}"));
        // When no page values are given, the page, total and Bates tokens stay literal so a later
        // pass that knows the page layout can fill them.
        Assert.Equal("Page {PageNumber} of {TotalPages} {BatesNumber}", replacer.Replace("Page {PageNumber} of {TotalPages} {BatesNumber}"));
        // The overload taking page 2, total 9 and a Bates label fills the same three tokens in the
        // same template.
        Assert.Equal("Page 2 of 9 ABC-02",
            new ExportTokenReplacer(TokenValues.FromRequest(request, 2, 9, "ABC-02")).Replace("Page {PageNumber} of {TotalPages} {BatesNumber}"));
        // A null template string comes back as null instead of throwing.
        Assert.Null(replacer.Replace(null!));
        // With no messages there is no first or last date, so the date range is empty.
        Assert.Equal(string.Empty, TokenValues.FromRequest(Request([])).DateRange);
    }

    [Fact]
    public void Chunking_splits_messages_into_ranges_of_at_most_500()
    {
        // Even zero messages gives one chunk, so the render path always runs at least once.
        Assert.Equal(1, ChunkAndProbeRender.ComputeChunkCount(0));
        Assert.Equal(1, ChunkAndProbeRender.ComputeChunkCount(500));
        // The count is the message count divided by 500, rounded up: 501 needs 2 chunks and 1001
        // needs 3.
        Assert.Equal(2, ChunkAndProbeRender.ComputeChunkCount(501));
        Assert.Equal(3, ChunkAndProbeRender.ComputeChunkCount(1001));

        var messages = Enumerable.Range(1, 6).Select(i => Msg("m" + i, i, "text")).ToList();
        var source = new ExportRequest
        {
            Template = new ExportTemplate(), Chat = new Chat { ChatId = "chat-1", DisplayName = "Alice" }, Messages = messages,
            Attachments = [], ContactsById = new Dictionary<string, ExportContactInfo>(), OutputPath = "x.pdf",
            SuppressPreviewWatermark = true, ViewId = "v",
        };
        // Slice takes a start index and an end index that is excluded: 2..5 picks indexes 2, 3 and
        // 4, which are m3, m4 and m5. The two checks after it show the source's preview-watermark
        // flag and view id carried into the slice.
        var slice = MessageRangeWindow.Slice(source, 2, 5);
        Assert.Equal(new[] { "m3", "m4", "m5" }, slice.Messages.Select(m => m.MessageId));
        Assert.True(slice.SuppressPreviewWatermark);
        Assert.Equal("v", slice.ViewId);
        // An end index past the list is cut to the message count: 5..500 on six messages leaves
        // only m6.
        Assert.Equal(new[] { "m6" }, MessageRangeWindow.Slice(source, 5, 500).Messages.Select(m => m.MessageId));
        // A start equal to the end gives an empty slice, not an error.
        Assert.Empty(MessageRangeWindow.Slice(source, 4, 4).Messages);
    }

    [Fact]
    public void Margins_are_clamped_proportionally_only_when_they_crowd_out_the_bubble_column()
    {
        // With template defaults on Letter, one column fits, so no clamp is reported.
        var fitting = PageSetupBuilder.BuildWithDiagnostics(new ExportTemplate { PageSize = PageSize.Letter, LayoutColumns = LayoutColumns.Single });
        Assert.Null(fitting.MarginClamp);
        // The default margin is 72 pt, which is one inch, on a Letter page 612 pt wide.
        Assert.Equal(72f, fitting.PageSetup.MarginLeft);
        Assert.Equal(612f, fitting.PageSetup.Width);

        var crowded = PageSetupBuilder.BuildWithDiagnostics(new ExportTemplate
        {
            PageSize = PageSize.Letter, LayoutColumns = LayoutColumns.Single, MarginLeft = 5m, MarginRight = 2.5m, MarginTop = 3m,
        });
        var page = crowded.PageSetup;
        // Requested margins of 5 in and 2.5 in become 360 pt and 180 pt, leaving 72 pt of the 612
        // pt width. The two sides are shrunk until together they leave exactly the width the
        // one-column bubble layout needs.
        Assert.Equal(612f - BubbleColumnGeometry.RequiredContentWidthPt(1, 0f), page.MarginLeft + page.MarginRight, 2);
        // The shrink is proportional, so the 2:1 ratio of 360 pt to 180 pt survives.
        Assert.Equal(2f, page.MarginLeft / page.MarginRight, 3);
        // The top margin does not affect the column width, so 3 in stays 216 pt.
        Assert.Equal(216f, page.MarginTop);
        Assert.NotNull(crowded.MarginClamp);
        // The diagnostics keep the requested left margin, 5 × 72 = 360 pt, next to the value
        // actually applied.
        Assert.Equal(360f, crowded.MarginClamp!.RequestedMarginLeftPt);
        Assert.Equal(page.MarginLeft, crowded.MarginClamp.AppliedMarginLeftPt);

        // Landscape swaps the sides, so the same margins fit.
        Assert.Null(PageSetupBuilder.BuildWithDiagnostics(new ExportTemplate
        {
            PageSize = PageSize.Letter, Orientation = Orientation.Landscape, LayoutColumns = LayoutColumns.Single, MarginLeft = 5m, MarginRight = 2.5m,
        }).MarginClamp);
    }

    [Fact]
    public void Attachment_filter_follows_the_date_window_and_message_policy()
    {
        ExportAttachmentInfo Att(string id, string messageId) => new() { AttachmentId = id, MessageId = messageId, LocalFilePath = id };
        var messages = new List<Message>
        {
            Msg("early", 1, "x"),
            Msg("first-day", 2, "x"),
            Msg("last-day", 4, "x"),
            Msg("late", 5, "x"),
            new() { MessageId = "deleted", ChatId = "chat-1", MessageDate = new DateTime(2024, 3, 3), IsDeleted = true },
            new() { MessageId = "unsent", ChatId = "chat-1", MessageDate = new DateTime(2024, 3, 3), IsUnsent = true },
            new() { MessageId = "thread", ChatId = "chat-1", MessageDate = new DateTime(2024, 3, 3), MessageType = MessageType.ThreadOriginator },
        };
        // Each message gets one attachment named "a-" plus its message id. The extra "orphan" has
        // an empty message id, so it matches no message and is dropped in both checks below.
        var attachments = messages.Select(m => Att("a-" + m.MessageId, m.MessageId)).Append(Att("orphan", "")).ToList();
        // The bounds are inclusive of the messages' own times.
        var from = messages[1].MessageDate;
        var to = messages[2].MessageDate;

        // Window from day 2 09:30 to day 4 09:30: early (day 1) and late (day 5) fall outside it.
        // Deleted and unsent are inside the window but excluded by the default template, and the
        // thread originator is excluded as well.
        var strict = ExportAttachmentFilter.ApplyMessageFilter(Request(messages, attachments, from: from, to: to));
        Assert.Equal(new[] { "a-first-day", "a-last-day" }, strict.Select(a => a.AttachmentId));

        // With no date window and deleted and unsent messages allowed, only the thread
        // originator's attachment and the orphan are still left out.
        var lenient = ExportAttachmentFilter.ApplyMessageFilter(Request(messages, attachments,
            new ExportTemplate { IncludeDeletedMessages = true, IncludeUnsentMessages = true }));
        // The result keeps the order of the request's attachment list.
        Assert.Equal(new[] { "a-early", "a-first-day", "a-last-day", "a-late", "a-deleted", "a-unsent" }, lenient.Select(a => a.AttachmentId));
    }

    [Fact]
    public void Attachment_locators_show_without_full_resolution_links()
    {
        // Conversation attaches a PNG to m1 and a text file to m3; the template only turns on the
        // visible locators.
        var request = Conversation(TempDir(), new ExportTemplate { ShowAttachmentLocators = true });

        // Index 0 is m1's render context, which holds exactly one media item, the PNG.
        var media = Assert.Single(MessageRenderContextBuilder.BuildAll(request)[0].AttachmentMedia);

        Assert.Null(media.HyperlinkTarget);
        // A locator is shown even though no hyperlink target is set. The first attachment is
        // numbered 1, padded to three digits.
        Assert.Equal("[001]", media.Locator);
    }
}
