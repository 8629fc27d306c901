/*
 * Turns poll data into renderer template nodes in two ways. BuildPollContent parses a poll JSON
 * payload into a bold "Poll" heading, an optional title and one PollOptionRow per option, and
 * ParseVoters reads each option's voter list. BuildPollEventRow instead reads a PollEvent from a
 * MessageRenderContext. It builds one centered grey caption, choosing an actor name and a per-kind
 * summary sentence, and can append reconstructed tally rows. The two paths share no state; each
 * call builds fresh node lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Polls;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// iOS-style poll payload → template nodes (title + option rows). Used by the renderer abstraction.
/// </summary>
internal static class PollBuilder
{
    private static readonly JsonSerializerOptions PollJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads the root keys "title", "options", and "myVoteOptionIdentifier". For example,
    /// {"options":[{"optionIdentifier":"a","text":"Yes","votes":2}],"myVoteOptionIdentifier":"a"}
    /// yields the heading plus a selected "Yes" row with 2 votes. The heading is 1.35 times the
    /// body size, so 14 gives 18.9.
    /// </summary>
    public static IReadOnlyList<ITemplateNode>? BuildPollContent(
        string pollDataJson,
        float bodyFontSize,
        float metaFontSize,
        string textColor,
        BubbleStyle bubbleStyle)
    {
        // Any exception returns null and drops the nodes already built. This covers malformed
        // JSON, and GetString, GetInt32 or EnumerateArray meeting the wrong value kind.
        try
        {
            using var doc = JsonDocument.Parse(pollDataJson);
            var root = doc.RootElement;
            var nodes = new List<ITemplateNode>();
            // The heading is always added first, so the list is non-empty from here on.
            nodes.Add(new TextBlock(
                [new StyledSpan("Poll", new FontSpec("Segoe UI", bodyFontSize * 1.35f, textColor), Bold: true)],
                HAlign.Start,
                LineHeight: 1.2f));

            if (root.TryGetProperty("title", out var titleEl))
            {
                var t = titleEl.GetString();
                // A missing, JSON-null or whitespace-only title adds no node.
                if (!string.IsNullOrWhiteSpace(t))
                {
                    nodes.Add(new TextBlock(
                        [new StyledSpan(t, new FontSpec("Segoe UI", bodyFontSize, textColor), Bold: true)],
                        HAlign.Start,
                        LineHeight: 1.2f));
                }
            }

            // Without an "options" key the result is just the heading and any title.
            if (!root.TryGetProperty("options", out var optsEl))
            {
                if (nodes.Count > 0)
                    return nodes;
                return null;
            }

            // When the key is absent, myVoteId stays null and no row is marked selected.
            var myVoteId = root.TryGetProperty("myVoteOptionIdentifier", out var myEl)
                ? myEl.GetString()
                : null;
            foreach (var opt in optsEl.EnumerateArray())
            {
                var optionIdentifier = opt.TryGetProperty("optionIdentifier", out var idEl) ? idEl.GetString() : null;
                var text = opt.TryGetProperty("text", out var tEl) ? tEl.GetString() : null;
                // A missing "votes" counts as 0, and a non-integer value throws into the catch.
                var votes = opt.TryGetProperty("votes", out var vEl) ? vEl.GetInt32() : 0;
                // Options with missing or empty text are dropped even when they carry votes.
                if (string.IsNullOrEmpty(text))
                    continue;

                var voters = ParseVoters(opt);
                // Selection needs an ordinal match with a non-null myVoteId, so an option without
                // an identifier is never selected.
                var isSelected = myVoteId != null
                    && optionIdentifier == myVoteId;

                nodes.Add(new PollOptionRow(
                    text,
                    votes,
                    voters,
                    isSelected,
                    bubbleStyle));
            }

            return nodes.Count > 0 ? nodes : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing "voters" key gives an empty list. Array entries may be plain name strings or
    /// objects with "name" and "votedAtUtc". Other kinds and empty names are skipped.
    /// </summary>
    private static List<PollVoter> ParseVoters(JsonElement opt)
    {
        var list = new List<PollVoter>();
        if (!opt.TryGetProperty("voters", out var vArr))
            return list;

        foreach (var vEl in vArr.EnumerateArray())
        {
            if (vEl.ValueKind == JsonValueKind.String)
            {
                var name = vEl.GetString();
                if (!string.IsNullOrEmpty(name))
                    list.Add(new PollVoter(name, default));
            }
            else if (vEl.ValueKind == JsonValueKind.Object)
            {
                var name = vEl.TryGetProperty("name", out var nEl) ? nEl.GetString() : null;
                if (!string.IsNullOrEmpty(name))
                {
                    var voted = default(DateTime);
                    if (vEl.TryGetProperty("votedAtUtc", out var vdEl) && vdEl.ValueKind == JsonValueKind.String)
                        _ = DateTime.TryParse(vdEl.GetString(), null, DateTimeStyles.RoundtripKind, out voted);
                    list.Add(new PollVoter(name, voted));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Builds the centered system row that summarizes a single poll event inside a shared session.
    /// First line is the event summary with its timestamp; the last event in a run additionally
    /// appends option tally rows.
    /// </summary>
    public static ITemplateNode BuildPollEventRow(MessageRenderContext ctx)
    {
        // The ! only silences the nullable warning. A null PollEvent throws once the actor name is
        // read.
        var ev = ctx.PollEvent!;
        var rows = new List<ITemplateNode>();

        rows.Add(BuildPollEventLine(ctx, ev));

        // When the reconstructed tally disagrees with the iOS snapshot, surface a small caption
        // above the tally rows.
        if (ev.IsLastInRun && ev.Tally.Count > 0)
        {
            if (ev.TallyDisagreesWithIosSnapshot)
            {
                rows.Add(new TextBlock(
                    [new StyledSpan("Tally (reconstructed — differs from iOS snapshot):",
                        new FontSpec("Segoe UI", 11f, "#8E8E93"), Italic: true)],
                    HAlign.Start,
                    LineHeight: 1.2f));
            }

            // VoteCount is the voter count, not a stored total, and tally rows are never marked
            // selected.
            foreach (var option in ev.Tally)
            {
                var voters = new List<PollVoter>(option.Voters.Count);
                // The voters are copied into a new list sized to match.
                foreach (var v in option.Voters)
                    voters.Add(new PollVoter(v.Name, v.VotedAtUtc));

                rows.Add(new PollOptionRow(
                    OptionText: option.OptionText,
                    VoteCount: option.Voters.Count,
                    Voters: voters,
                    IsSelected: false,
                    BubbleStyle: ctx.BubbleStyle));
            }
        }

        return new Aligned(new VStack(rows, new Spacing(2f)), HAlign.Center);
    }

    private static ITemplateNode BuildPollEventLine(MessageRenderContext ctx, PollEvent ev)
    {
        var actor = ResolvePollActorName(ctx, ev);
        // UTC times are shown in local time, while Local or Unspecified values are used unchanged.
        // The current culture decides the month abbreviation and the AM/PM designator.
        var pollDate = ctx.MessageDate.Kind == DateTimeKind.Utc ? ctx.MessageDate.ToLocalTime() : ctx.MessageDate;
        var ts = pollDate.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture);

        string summary;
        switch (ev.Kind)
        {
            case PollEventKind.Creation:
                summary = FormatCreationSummary(actor, ev);
                break;
            case PollEventKind.OptionsAdded:
                summary = FormatOptionsAddedSummary(actor, ev);
                break;
            case PollEventKind.Vote:
                summary = FormatVoteSummary(actor, ev);
                break;
            default:
                summary = actor + " interacted with the poll";
                break;
        }

        // Summary and timestamp share one caption line, separated by a middle-dot.
        var line = summary + " · " + ts;
        return new TextBlock(
            [new StyledSpan(line, new FontSpec("Segoe UI", 11f, "#8E8E93"))],
            HAlign.Center,
            LineHeight: 1.2f);
    }

    /// <summary>
    /// Order of precedence is the event's own actor name, then the incoming sender, then the owner.
    /// For received messages the placeholder sender name beats the sender name, with "Someone" as
    /// the fallback. For sent messages the owner name is used, else "You".
    /// </summary>
    private static string ResolvePollActorName(MessageRenderContext ctx, PollEvent ev)
    {
        if (!string.IsNullOrEmpty(ev.ActorName))
            return ev.ActorName!;

        var sender = !string.IsNullOrEmpty(ctx.PlaceholderSenderName)
            ? ctx.PlaceholderSenderName
            : ctx.SenderName;

        if (!ctx.IsSent && !string.IsNullOrEmpty(sender))
            return sender!;
        if (!ctx.IsSent)
            return "Someone";

        if (!string.IsNullOrEmpty(ctx.OwnerName))
            return ctx.OwnerName!;
        return "You";
    }

    /// <summary>
    /// With options A and B and actor "You", this gives "You sent a poll (A, B)".
    /// </summary>
    private static string FormatCreationSummary(string actor, PollEvent ev)
    {
        if (ev.NewOptions.Count == 0)
            return actor + " sent a poll";
        var names = string.Join(", ", ev.NewOptions.Select(o => o.Text));
        return $"{actor} sent a poll ({names})";
    }

    /// <summary>
    /// One new option gives the singular form with quotes. Two or more give "added options" with
    /// each text quoted and comma-separated.
    /// </summary>
    private static string FormatOptionsAddedSummary(string actor, PollEvent ev)
    {
        if (ev.NewOptions.Count == 0)
            return actor + " updated the poll";
        if (ev.NewOptions.Count == 1)
            return $"{actor} added option \"{ev.NewOptions[0].Text}\"";
        var quoted = string.Join(", ", ev.NewOptions.Select(o => $"\"{o.Text}\""));
        return $"{actor} added options {quoted}";
    }

    /// <summary>
    /// Voters are matched to the actor by ordinal name equality. A fallback actor such as "You"
    /// therefore only matches voters literally named that.
    /// </summary>
    private static string FormatVoteSummary(string actor, PollEvent ev)
    {
        if (ev.VotedOptionIds.Count == 0)
            return actor + " voted";

        // Single vote: use the option whose most recent voter is the actor.
        if (ev.VotedOptionIds.Count == 1)
        {
            // For a single vote, the first option whose last-listed voter is the actor is chosen.
            // This relies on voter lists being ordered oldest to newest.
            foreach (var option in ev.Tally)
            {
                if (option.Voters.Count > 0 && string.Equals(option.Voters[^1].Name, actor, StringComparison.Ordinal))
                    return $"{actor} voted for \"{option.OptionText}\"";
            }
        }

        // Fallback for multi-option votes, or single votes with no last-voter match, lists every
        // option the actor appears in. Two matches read "voted for "A" and "B"", and no match
        // reads plain "voted".
        var names = new List<string>();
        foreach (var option in ev.Tally)
        {
            if (option.Voters.Any(v => string.Equals(v.Name, actor, StringComparison.Ordinal)))
                names.Add("\"" + option.OptionText + "\"");
        }
        return names.Count > 0
            ? actor + " voted for " + string.Join(" and ", names)
            : actor + " voted";
    }
}
