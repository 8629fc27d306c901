using System.Text;

namespace WeltaVio.TestSupport;

/// <summary>Builds the typedstream bytes of an NSAttributedString holding one plain run, as sms.db stores in attributedBody.</summary>
public static class Typedstream
{
    public static byte[] AttributedString(string text)
    {
        var body = new List<byte> { 0x04, 0x0B };
        body.AddRange("streamtyped"u8.ToArray());
        body.AddRange(new byte[] { 0x81, 0xE8, 0x03 });          // system version 1000
        body.AddRange(new byte[] { 0x84, 0x01, 0x40 });          // new object of class ...
        ClassRecord(body, "NSAttributedString", 0x00);
        ClassRecord(body, "NSObject", 0x00);
        body.AddRange(new byte[] { 0x85, 0x92 });                // end of chain, back-reference
        ClassRecord(body, "NSString", 0x01);
        body.AddRange(new byte[] { 0x94, 0x84, 0x01, 0x2B });    // typed values "+"
        var utf8 = Encoding.UTF8.GetBytes(text);
        if (utf8.Length < 0x80)
            body.Add((byte)utf8.Length);
        else
            body.AddRange(new byte[] { 0x81, (byte)utf8.Length, (byte)(utf8.Length >> 8) });
        body.AddRange(utf8);
        body.Add(0x86);                                         // end of string
        return body.ToArray();
    }

    private static void ClassRecord(List<byte> body, string name, byte reserved)
    {
        body.AddRange(new byte[] { 0x84, 0x84 });
        body.Add((byte)name.Length);
        body.AddRange(Encoding.ASCII.GetBytes(name));
        body.Add(reserved);
    }
}
