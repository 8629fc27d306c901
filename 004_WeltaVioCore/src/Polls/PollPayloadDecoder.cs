using System.Text;
using System.Text.Json;

namespace WeltaVio.Core.Polls;

/// <summary>
/// Decodes the payload blob of a poll-balloon message.
///
/// The session identifier is read from the 16 UUID bytes that follow the <c>NS.uuidbytes</c> marker.
/// The poll data itself is stored inline as base64 JSON after a literal <c>data:,</c> prefix.
///
/// The decoded inner JSON is small and self-contained:
///
///   crtn:  <c>{"item":{"title":"q","orderedPollOptions":[{"optionIdentifier":"&lt;UUID&gt;","text":"Ja"},...]}, ...}</c>
///   vote:  <c>{"item":{"votes":[{"participantHandle":"&lt;GUID&gt;","voteOptionIdentifier":"&lt;UUID&gt;"},...]}, ...}</c>
///
/// Payloads that don't carry the expected item shape return null.
/// </summary>
public static class PollPayloadDecoder
{
    private const string PollsBalloonIdFragment = "com.apple.messages.Polls";

    public record PollCreationData(string SessionIdentifier, string? Title, IReadOnlyList<PollOption> Options);
    public record PollOption(string OptionIdentifier, string Text);

    public record PollVoteData(string SessionIdentifier, IReadOnlyList<PollVote> Votes);
    public record PollVote(string ParticipantHandle, string VoteOptionIdentifier);

    /// <summary>
    /// Ordinal substring match, so any bundle id containing the fragment counts. Null and empty
    /// return false.
    /// </summary>
    public static bool IsPollBalloon(string? balloonBundleId)
        => !string.IsNullOrEmpty(balloonBundleId) && balloonBundleId.Contains(PollsBalloonIdFragment, StringComparison.Ordinal);

    /// <summary>
    /// Decode a poll-creation payload (item with <c>orderedPollOptions</c>).
    /// Returns null if the payload isn't the shape we expect.
    /// </summary>
    public static PollCreationData? TryDecodePollCreation(byte[]? payload)
    {
        if (payload == null || payload.Length == 0) return null;

        // The session UUID must be found before the JSON is read; a payload with JSON but no UUID
        // yields null.
        var sessionId = ExtractSessionIdentifier(payload);
        if (sessionId == null) return null;

        var json = ExtractDataUrlJson(payload);
        if (json == null) return null;

        try
        {
            // Malformed JSON, a non-object root or item, or a non-array list throws inside this
            // try and returns null, not an exception.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("item", out var item)) return null;
            if (!item.TryGetProperty("orderedPollOptions", out var optionsArr)) return null;

            string? title = item.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;

            var options = new List<PollOption>();
            foreach (var opt in optionsArr.EnumerateArray())
            {
                var optId = opt.TryGetProperty("optionIdentifier", out var oidEl) ? oidEl.GetString() : null;
                var text  = opt.TryGetProperty("text",             out var txtEl) ? txtEl.GetString() : null;
                // Options missing an identifier or text, or holding non-string values, are
                // skipped. Title stays nullable because only the options array is required.
                if (optId != null && text != null) options.Add(new PollOption(optId, text));
            }

            return new PollCreationData(sessionId, title, options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decode a vote-update payload (item with <c>votes</c>).
    /// Returns null if the payload isn't the shape we expect.
    /// </summary>
    public static PollVoteData? TryDecodePollVote(byte[]? payload)
    {
        if (payload == null || payload.Length == 0) return null;

        var sessionId = ExtractSessionIdentifier(payload);
        if (sessionId == null) return null;

        var json = ExtractDataUrlJson(payload);
        if (json == null) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("item", out var item)) return null;
            if (!item.TryGetProperty("votes", out var votesArr)) return null;

            var votes = new List<PollVote>();
            foreach (var v in votesArr.EnumerateArray())
            {
                var handle = v.TryGetProperty("participantHandle",      out var hEl) ? hEl.GetString() : null;
                var optId  = v.TryGetProperty("voteOptionIdentifier",   out var oEl) ? oEl.GetString() : null;
                // Votes missing a handle or option identifier are dropped, so an empty list can
                // still be returned.
                if (handle != null && optId != null) votes.Add(new PollVote(handle, optId));
            }

            return new PollVoteData(sessionId, votes);
        }
        catch
        {
            return null;
        }
    }

    // ----- typedstream + data-url extraction ------------------------------------------------

    /// <summary>
    /// Pull the session UUID out of the payload. We find the <b>NS.uuidbytes</b> marker and,
    /// within 32 bytes after it, read the 16 UUID bytes that follow an <c>O\x10\x10</c> header.
    /// </summary>
    private static string? ExtractSessionIdentifier(byte[] payload)
    {
        ReadOnlySpan<byte> marker = "NS.uuidbytes"u8;
        var idx = 0;
        while (true)
        {
            var hit = IndexOf(payload, marker, idx);
            if (hit < 0) return null;

            // Scan up to 32 bytes ahead for "O\x10\x10" — the header in front of the 16 UUID bytes.
            var end = Math.Min(hit + marker.Length + 32, payload.Length - 19);
            for (var i = hit + marker.Length; i < end; i++)
            {
                // 0x4F is ASCII 'O'. The bounds checks are repeated here so this test never reads
                // past the buffer on its own.
                if (payload[i] == 0x4F && i + 2 < payload.Length
                    && payload[i + 1] == 0x10 && payload[i + 2] == 0x10
                    && i + 3 + 16 <= payload.Length)
                {
                    // O 10 10 <16 bytes UUID bytes>
                    byte[] uuidBytes = new byte[16];
                    Buffer.BlockCopy(payload, i + 3, uuidBytes, 0, 16);
                    // The Guid(byte[]) constructor reads the first three fields little-endian, so
                    // the text can differ in byte order from a plain hex dump of the 16 bytes.
                    return new Guid(uuidBytes).ToString();
                }
            }

            // Restarting one byte past the last hit lets a later marker be tried when this one has
            // no header within range; the loop ends only when IndexOf returns -1.
            idx = hit + 1;
        }
    }

    /// <summary>
    /// Locate the <c>data:,&lt;base64&gt;</c> literal and decode the base64 into the JSON body.
    /// Returns UTF-8 JSON text or null.
    /// </summary>
    private static string? ExtractDataUrlJson(byte[] payload)
    {
        ReadOnlySpan<byte> prefix = "data:,"u8;
        var idx = IndexOf(payload, prefix, 0);
        if (idx < 0) return null;

        var start = idx + prefix.Length;
        var end = start;
        // Take every printable, non-space ASCII byte.
        while (end < payload.Length && IsUrlSafe(payload[end])) end++;
        if (end <= start) return null;

        // Every byte here is 0x21 to 0x7E, so ASCII decoding is lossless.
        var b64 = Encoding.ASCII.GetString(payload, start, end - start);

        // Strip any "?key=value..." suffix after the base64 text.
        var qmark = b64.IndexOf('?', StringComparison.Ordinal);
        // Only the text before the first '?' is decoded. For "abc=?x=1" the base64 is "abc=".
        if (qmark >= 0) b64 = b64[..qmark];

        if (string.IsNullOrWhiteSpace(b64)) return null;

        try
        {
            // Malformed base64 throws FormatException; the catch turns it into null.
            var bytes = Convert.FromBase64String(b64);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsUrlSafe(byte b) =>
        // printable ASCII, excluding space
        b >= 0x21 && b <= 0x7E;

    private static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle, int offset)
    {
        // An empty needle, or too little room after the offset, counts as not found instead of
        // matching at the offset.
        if (needle.IsEmpty || haystack.Length - offset < needle.Length) return -1;
        var slice = haystack.AsSpan(offset).IndexOf(needle);
        return slice < 0 ? -1 : offset + slice;
    }
}
