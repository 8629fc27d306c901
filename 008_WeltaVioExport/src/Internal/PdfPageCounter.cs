using System.Text;
using System.Text.RegularExpressions;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Counts PDF pages by matching <c>/Type /Page</c> object dictionaries in the
/// raw bytes of the document.
/// </summary>
internal static class PdfPageCounter
{
    /// <summary>
    /// The negative lookahead skips /Type /Pages tree nodes, so only leaf page objects are counted.
    /// Objects inside compressed object streams are not visible to this scan.
    /// </summary>
    private static readonly Regex PageObjRegex = new(@"/Type\s*/Page(?!s)", RegexOptions.Compiled);

    internal static async Task<int> CountAsync(string pdfPath, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(pdfPath, cancellationToken);
        return Count(bytes);
    }

    internal static int Count(byte[] pdfBytes)
    {
        // Latin-1 maps each byte to one char, so binary content cannot break decoding or shift the
        // byte layout the regex scans.
        var latin1 = Encoding.Latin1.GetString(pdfBytes);
        return PageObjRegex.Matches(latin1).Count;
    }
}
