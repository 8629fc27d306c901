/*
 * Tests decoding of attributed bodies by a typedstream decoder on its own and by a composite that
 * tries it before the heuristic decoder. A keyed-archiver binary plist is built in memory with
 * Claunia.PropertyList. The typedstream decoder must decline it as NotTypedstream, and the
 * composite must still return its text tagged Bplist. A truncated typedstream must yield null text
 * with a non-empty failure reason.
 */
using Claunia.PropertyList;
using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Decoders.Heuristic;
using WeltaVio.Decoders.Typedstream;
using WeltaVio.TestSupport;

namespace WeltaVio.Core.Tests;

public class AttributedBodyDecodingTests
{
    // The service joins the decoders in this order (ServiceCollectionExtensions).
    private static CompositeAttributedBodyDecoder ServiceDecoder() =>
        new(new IAttributedBodyDecoder[] { new TypedstreamObjectGraphDecoder(), new HeuristicAttributedBodyDecoder() });

    [Fact]
    public void Typedstream_body_decodes_to_its_text()
    {
        // The non-ASCII character checks that text beyond ASCII survives decoding.
        var result = new TypedstreamObjectGraphDecoder().Decode(Typedstream.AttributedString("See you at 8 ☕"));

        Assert.Equal("See you at 8 ☕", result.Text);
        Assert.Equal(DecodeFormat.Typedstream, result.Format);
    }

    [Fact]
    public void Keyed_archiver_body_falls_back_to_the_heuristic_decoder()
    {
        var root = new NSDictionary
        {
            ["$archiver"] = new NSString("NSKeyedArchiver"),
            ["$objects"] = new NSArray(new NSString("$null"), new NSDictionary { ["NSString"] = new NSString("Bplist body text") }),
        };
        var body = BinaryPropertyListWriter.WriteToArray(root);

        // Returning NotTypedstream, rather than a failure, is what lets the composite move on to
        // the heuristic decoder.
        Assert.Equal(DecodeFormat.NotTypedstream, new TypedstreamObjectGraphDecoder().Decode(body).Format);
        var result = ServiceDecoder().Decode(body);

        Assert.Equal("Bplist body text", result.Text);
        Assert.Equal(DecodeFormat.Bplist, result.Format);
    }

    [Fact]
    public void Truncated_typedstream_fails_with_a_reason_in_both_decoders()
    {
        var full = Typedstream.AttributedString("cut short");
        // Dropping the last six bytes cuts the stream before its end.
        var cut = full[..(full.Length - 6)];

        var result = ServiceDecoder().Decode(cut);

        Assert.Null(result.Text);
        Assert.False(string.IsNullOrEmpty(result.FailureReason));
    }
}
