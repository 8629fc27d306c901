using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Export;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Diagnostics;
using WeltaVio.App.Client.Services.Export;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Tests;

/// <summary>The rules the screens rest on, with their error paths.</summary>
public sealed class ClientRuleTests
{
    private static ChatDto Chat(string id, string name, int day, bool hasContact = true) =>
        new() { ChatId = id, DisplayName = name, HasContact = hasContact, LastMessageDate = new DateTime(2026, 3, day, 12, 0, 0, DateTimeKind.Utc) };

    [Fact]
    public void Chat_list_filters_unknown_senders_sorts_and_pages_with_a_cursor_per_sort()
    {
        var chats = new[] { Chat("b", "bob", 2), Chat("a", "Ann", 1), Chat("c", "+15550100", 3, hasContact: false) };

        Assert.Equal(["b", "a"], ChatListFilter.Apply(chats, new ChatListFilterState(IncludeUnknown: false)).Select(c => c.ChatId));
        Assert.Equal(3, ChatListFilter.Apply(chats, new ChatListFilterState(IncludeUnknown: true)).Count);
        Assert.Equal(["c", "b", "a"], ChatListSort.Order(chats, ChatSortOrder.Recent).Select(c => c.ChatId));
        Assert.Equal(["c", "a", "b"], ChatListSort.Order(chats, ChatSortOrder.Alphabetical).Select(c => c.ChatId));

        var paging = new ChatListPaginationState();
        Assert.Null(paging.BuildCursor());
        Assert.False(paging.CanLoadMore);
        paging.AppendPage([chats[0], chats[1]], hasMore: true, ConversationSortOrder.MostRecent);
        // A repeated chat on the next page is kept once.
        paging.AppendPage([chats[1], chats[2]], hasMore: true, ConversationSortOrder.MostRecent);
        Assert.Equal(["b", "a", "c"], paging.Chats.Select(c => c.ChatId));
        Assert.Equal(new ChatListPageCursor(chats[2].LastMessageDate, "c", null), paging.BuildCursor());
        Assert.True(paging.BeginLoad());
        Assert.False(paging.BeginLoad());
        Assert.False(paging.CanLoadMore);
        paging.EndLoad();

        // A page under another sort replaces the list, and the cursor follows the name.
        paging.AppendPage([chats[1]], hasMore: false, ConversationSortOrder.DisplayName);
        Assert.Equal(new ChatListPageCursor(null, "a", "Ann"), paging.BuildCursor());
        Assert.False(paging.CanLoadMore);
        paging.AppendPage([Chat("d", "", 4)], hasMore: true, ConversationSortOrder.DisplayName);
        Assert.Null(paging.BuildCursor());
    }

    [Fact]
    public void Messages_get_a_divider_for_a_new_chat_a_new_day_and_a_long_gap_only()
    {
        static MessageDto At(string id, int day, int hour, int minute = 0) =>
            new() { MessageId = id, MessageDate = new DateTime(2026, 3, day, hour, minute, 0, DateTimeKind.Local) };

        var items = new MessageDateGrouper().Group([At("1", 1, 9), At("2", 1, 9, 30), At("3", 1, 11), At("4", 2, 8), At("5", 2, 7)]);

        Assert.Equal(
            ["NewChat", "1", "2", "TimeGap", "3", "DateChange", "4", "5"],
            items.Select(i => i.IsDivider ? i.DividerReason.ToString() : i.Message!.MessageId));
        Assert.Empty(new MessageDateGrouper().Group([]));
        Assert.Throws<ArgumentNullException>(() => new MessageDateGrouper().Group(null!));
    }

    [Theory]
    [InlineData("Call Ada at noon", 5, 3, "Ada", true)]
    [InlineData("Call Ada at noon", 5, 3, "Bob", false)]
    [InlineData("Call Ada at noon", 14, 5, "noon!", false)]
    [InlineData("Call Ada at noon", -1, 3, "Cal", false)]
    [InlineData("hi 👋 there", 4, 1, "\ud83d", false)]
    [InlineData("hi 👋 there", 3, 2, "👋", true)]
    public void A_browser_selection_is_accepted_only_on_whole_characters_matching_the_body(string body, int start, int length, string text, bool accepted)
    {
        var result = RedactionSelectionNormalizer.Normalize(body, start, length, text);

        Assert.Equal(accepted, result.Accepted);
        Assert.Equal(accepted, result.RejectionReason is null);
    }

    [Fact]
    public void A_manual_redaction_is_refused_before_sending_when_its_span_or_pattern_is_missing()
    {
        static ManualRedactionRequest Request(int start, int length, RedactionOccurrenceScope scope, string? text = null) =>
            new("chat", "msg", "view", start, length, scope, text);

        RedactionSpanValidation.Validate(Request(0, 3, RedactionOccurrenceScope.ThisOccurrence));
        Assert.Throws<ArgumentException>(() => RedactionSpanValidation.Validate(Request(-1, 3, RedactionOccurrenceScope.ThisOccurrence)));
        Assert.Throws<ArgumentException>(() => RedactionSpanValidation.Validate(Request(0, 0, RedactionOccurrenceScope.ThisOccurrence)));
        Assert.Throws<ArgumentException>(() => RedactionSpanValidation.Validate(Request(0, 3, RedactionOccurrenceScope.EveryOccurrence)));

        // Promoted to a rule: whole-word only between word characters, case-insensitive only with letters.
        Assert.Equal((true, true), EveryOccurrencePolicy.FlagsFor("Ada"));
        Assert.Equal((false, false), EveryOccurrencePolicy.FlagsFor("+1 555"));
        Assert.Equal((true, false), EveryOccurrencePolicy.FlagsFor("555-0100"));
    }

    [Fact]
    public async Task A_preview_page_whose_fetch_times_out_shows_as_failed_instead_of_loading_forever()
    {
        // A transport timeout surfaces as a cancellation that the loader itself did not ask for.
        var client = new FakeExportClient { PreviewPageGate = Task.FromCanceled(new CancellationToken(true)) };
        var progress = 0;
        var slot = new PreviewPageSlot(1);
        using var loader = new PreviewPageLoader(client, () => { progress++; return Task.CompletedTask; });

        await loader.StartAsync("preview-1", [slot]);

        Assert.Equal(PreviewPageState.Failed, slot.State);
        Assert.Equal(1, progress);
    }

    [Fact]
    public void Image_scale_is_clamped_parsed_from_storage_and_snapped_to_the_slider_stops()
    {
        Assert.Equal(0.25, ImageScaleService.Clamp(0.1));
        Assert.Equal(1.0, ImageScaleService.Clamp(double.NaN));
        Assert.Equal(1.5, ImageScaleService.Parse("1.5"));
        Assert.Equal(2.0, ImageScaleService.Parse("9"));
        Assert.Null(ImageScaleService.Parse("large"));
        Assert.Null(ImageScaleService.Parse(null));

        Assert.Equal(1, ImageScaleSliderMap.IndexOf(0.75)); // a tie keeps the lower stop
        Assert.Equal(2.0, ImageScaleSliderMap.Step(1.5, 3));
        Assert.Equal(0.25, ImageScaleSliderMap.Step(0.5, -4));
        Assert.Equal(0.5, ImageScaleSliderMap.PositionOf(1.0));

        var scale = new ImageScaleService();
        double? committed = null;
        scale.ScaleCommitted += s => committed = s;
        scale.Commit(5);
        Assert.Equal(2.0, committed);
        Assert.Equal("--img-scale: 2", ImageScaleCss.Variable(scale.Scale));
    }

    [Fact]
    public void Only_known_ui_noise_is_benign()
    {
        var classifier = new BenignExceptionClassifier();
        Assert.True(classifier.IsBenign(new JSDisconnectedException("gone")));
        Assert.False(classifier.IsBenign(new InvalidOperationException("real fault")));
        Assert.False(classifier.IsBenign(null));

        // A matcher that throws counts as no match, and the later rules still run.
        var rules = new BenignExceptionClassifier(
        [
            new BenignExceptionRule("broken", _ => throw new InvalidOperationException()),
            new BenignExceptionRule("timeout", ex => ex is TimeoutException),
        ]);
        Assert.True(rules.IsBenign(new TimeoutException()));
        Assert.False(rules.IsBenign(new ArgumentException()));
    }
}
