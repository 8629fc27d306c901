using System.Text;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Builds the deterministic per-card anchor name.
/// Format <c>contact-&lt;sanitized msg id&gt;-&lt;card index&gt;</c>: anchors must
/// be unique document-wide while the index resets per message, so the id
/// qualifies it.
/// </summary>
public static class ContactDetailAnchor
{
    private const string Prefix = "contact-";

    public static string Build(string? messageId, int cardIndex)
    {
        // A null or empty id falls back to "msg", so cards of id-less messages can share anchor
        // names.
        var id = string.IsNullOrEmpty(messageId) ? "msg" : Sanitize(messageId!);
        return $"{Prefix}{id}-{cardIndex}";
    }

    /// <summary>Keeps ASCII alphanumerics, dash and underscore; everything else becomes an underscore.</summary>
    private static string Sanitize(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            // Only ASCII letters pass; accented letters and other non-ASCII characters become
            // underscores, so distinct ids may sanitize to the same anchor.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                sb.Append(c);
            else
                sb.Append('_');
        }
        return sb.ToString();
    }
}
