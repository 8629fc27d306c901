/*
 * Turns one poll session's message rows into per-message poll events, then marks where each run of
 * adjacent poll messages ends. Resolve walks the rows in the given order. It decodes each payload
 * first as a poll creation and otherwise as a vote. It keeps running option and voter state, so
 * every event carries a tally snapshot as of that message. ApplyAdjacencyFlags is a separate pass
 * over a chronological message list that stamps IsLastInRun. BuildTally produces the tally
 * snapshots that Resolve attaches.
 */
using WeltaVio.Core.Data.Entities;
using WeltaVio.Core.Database;

namespace WeltaVio.Core.Polls;

public static class PollSessionResolver
{
    public readonly record struct SessionRow(
        string MessageId,
        DateTime MessageDateUtc,
        byte[]? PayloadData,
        string? SenderDisplayName);

    /// <summary>
    /// Row order matters: options appear in the tally in first-seen order, and the first creation
    /// row becomes Create while later ones become UpdateCreate. Rows that decode as neither yield
    /// no entry, and a repeated MessageId keeps the later event.
    /// </summary>
    public static IReadOnlyDictionary<string, PollEvent> Resolve(IReadOnlyList<SessionRow> rows)
    {
        var result = new Dictionary<string, PollEvent>(capacity: rows.Count);

        // State carried across all rows of the session: voters per option id, current option text,
        // option id order for the tally, and whether a creation was seen.
        var optionVoters = new Dictionary<string, List<PollTallyVoter>>(StringComparer.Ordinal);
        var optionText = new Dictionary<string, string>(StringComparer.Ordinal);
        var orderedOptionIds = new List<string>();
        var hasCreation = false;

        foreach (var row in rows)
        {
            var creation = PollPayloadDecoder.TryDecodePollCreation(row.PayloadData);
            if (creation is not null)
            {
                // Only options not seen before go into NewOptions, so an update event lists just
                // what it added.
                var newOptions = new List<PollPayloadDecoder.PollOption>();
                foreach (var option in creation.Options)
                {
                    if (!optionText.ContainsKey(option.OptionIdentifier))
                    {
                        optionText[option.OptionIdentifier] = option.Text;
                        orderedOptionIds.Add(option.OptionIdentifier);
                        newOptions.Add(option);
                        optionVoters[option.OptionIdentifier] = new List<PollTallyVoter>();
                    }
                    else
                    {
                        // A known option sent again keeps its position and voters but takes the
                        // newest text.
                        optionText[option.OptionIdentifier] = option.Text;
                    }
                }

                // Example: three creation rows give Create, UpdateCreate, UpdateCreate.
                var kind = hasCreation ? PollEventKind.UpdateCreate : PollEventKind.Create;
                hasCreation = true;

                // BuildTally copies each voter list into a new array, so votes from later rows do
                // not change this event's snapshot.
                var tally = BuildTally(orderedOptionIds, optionText, optionVoters);

                result[row.MessageId] = new PollEvent(
                    Kind: kind,
                    ActorName: row.SenderDisplayName,
                    NewOptions: newOptions,
                    VotedOptionIds: Array.Empty<string>(),
                    Tally: tally,
                    IsLastInRun: false,
                    TallyIsIosAuthored: false,
                    TallyDisagreesWithIosSnapshot: false);
                // A row that decodes as a creation is never also tried as a vote.
                continue;
            }

            var vote = PollPayloadDecoder.TryDecodePollVote(row.PayloadData);
            if (vote is not null)
            {
                // Votes without a sender name all share the name Unknown, so they count as one
                // voter per option.
                var voterName = row.SenderDisplayName ?? "Unknown";
                var selectedNames = new List<string>();
                foreach (var v in vote.Votes)
                {
                    // A vote for an option not seen in any creation adds that option with its id
                    // as the text, placed after the options already known.
                    if (!optionText.ContainsKey(v.VoteOptionIdentifier))
                    {
                        optionText[v.VoteOptionIdentifier] = v.VoteOptionIdentifier;
                        orderedOptionIds.Add(v.VoteOptionIdentifier);
                        optionVoters[v.VoteOptionIdentifier] = new List<PollTallyVoter>();
                    }

                    var voters = optionVoters[v.VoteOptionIdentifier];
                    // A voter is added once per option, and a repeat vote keeps the first
                    // timestamp. Voters are never removed, so a vote for another option leaves the
                    // earlier choice in the tally.
                    if (!voters.Any(x => string.Equals(x.Name, voterName, StringComparison.Ordinal)))
                        voters.Add(new PollTallyVoter(voterName, row.MessageDateUtc));

                    // Collects the option ids that become VotedOptionIds.
                    selectedNames.Add(v.VoteOptionIdentifier);
                }

                var tally = BuildTally(orderedOptionIds, optionText, optionVoters);

                result[row.MessageId] = new PollEvent(
                    Kind: PollEventKind.Vote,
                    ActorName: voterName,
                    NewOptions: Array.Empty<PollPayloadDecoder.PollOption>(),
                    VotedOptionIds: selectedNames,
                    Tally: tally,
                    IsLastInRun: false,
                    TallyIsIosAuthored: false,
                    TallyDisagreesWithIosSnapshot: false);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the supplied chronological message order and stamps <c>IsLastInRun</c> on each
    /// <see cref="PollEvent"/>, using the session id of each message as the boundary key. A
    /// run ends whenever the session changes, or when the next message has no event or no
    /// session id. Events whose message isn't part of any run are copied unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, PollEvent> ApplyAdjacencyFlags(
        IReadOnlyDictionary<string, PollEvent> eventsByMessageId,
        IReadOnlyList<string> orderedMessageIds,
        IReadOnlyDictionary<string, string?> sessionIdByMessageId)
    {
        // Empty input is returned as the same instance, not a copy.
        if (eventsByMessageId.Count == 0) return eventsByMessageId;

        var result = new Dictionary<string, PollEvent>(eventsByMessageId.Count, StringComparer.Ordinal);

        for (var i = 0; i < orderedMessageIds.Count; i++)
        {
            var messageId = orderedMessageIds[i];
            // Messages with no event or no session entry start no run; their events, if any, are
            // carried over by the final loop.
            if (!eventsByMessageId.ContainsKey(messageId)) continue;
            if (!sessionIdByMessageId.TryGetValue(messageId, out var sessionId)) continue;

            // Extends the run while the next message has an event and the same session id; a null
            // session id counts as a key, so adjacent null-session events join. Example: A, B, C
            // with sessions s1, s1, s2 give runs [A, B] and [C], so B and C are last in run.
            var runEnd = i;
            while (true)
            {
                if (runEnd + 1 >= orderedMessageIds.Count) break;
                var nextId = orderedMessageIds[runEnd + 1];
                if (!eventsByMessageId.ContainsKey(nextId)) break;
                if (!sessionIdByMessageId.TryGetValue(nextId, out var nextSessionId)) break;
                if (!string.Equals(nextSessionId, sessionId, StringComparison.Ordinal)) break;
                runEnd++;
            }

            for (var j = i; j <= runEnd; j++)
            {
                var id = orderedMessageIds[j];
                if (!eventsByMessageId.TryGetValue(id, out var ev)) continue;
                result[id] = ev with { IsLastInRun = j == runEnd };
            }

            // Skips past the run; the loop increment then moves to the message after it.
            i = runEnd;
        }

        // Events whose message is missing from the ordered list or the session map are carried
        // over unchanged.
        foreach (var kvp in eventsByMessageId)
        {
            if (!result.ContainsKey(kvp.Key))
                result[kvp.Key] = kvp.Value;
        }

        return result;
    }

    /// <summary>
    /// Builds one tally entry per option id in order, using the id as the text when no text is
    /// stored and no voters when the option has no voter list.
    /// </summary>
    private static IReadOnlyList<PollTallyOption> BuildTally(
        List<string> orderedOptionIds,
        Dictionary<string, string> optionText,
        Dictionary<string, List<PollTallyVoter>> optionVoters)
    {
        var tally = new List<PollTallyOption>(orderedOptionIds.Count);
        foreach (var optionId in orderedOptionIds)
        {
            var text = optionText.TryGetValue(optionId, out var t) ? t : optionId;
            var voters = optionVoters.TryGetValue(optionId, out var lst)
                ? (IReadOnlyList<PollTallyVoter>)lst.ToArray()
                : Array.Empty<PollTallyVoter>();
            tally.Add(new PollTallyOption(text, voters));
        }

        return tally;
    }
}
