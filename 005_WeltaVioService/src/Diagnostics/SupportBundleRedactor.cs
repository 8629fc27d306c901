using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.Service.Diagnostics;

/// <summary>
/// Deterministically pseudonymizes personal identifiers out of a support-bundle log line (GDPR
/// Art. 5(1)(c) data minimization). Pure text-to-text: actual file reading and writing lives one layer
/// up, in the support-bundle writer.
///
/// Replacement is deterministic and one-way: the same UDID in two different lines maps to the same
/// token (so a log reader can still correlate events without ever learning the real UDID), and it
/// cannot be reversed without the in-memory per-process HMAC key.
/// </summary>
public sealed class SupportBundleRedactor
{
    // Modern hyphenated UDID form: 8 hex digits, a hyphen, then 16 hex digits.
    private static readonly Regex ModernUdid = new(
        @"(?<![0-9A-Fa-f-])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{16}(?![0-9A-Fa-f-])",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a drive-letter path through the Users folder and one more segment, so
    /// "C:\Users\name" becomes %USERPROFILE% while the rest of the path after the profile folder is
    /// kept.
    /// </summary>
    private static readonly Regex UserProfilePath = new(
        @"[A-Za-z]:[\\/]+Users[\\/]+[^\\/\r\n""'<>|:*?]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Email = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled);

    // E.164: a leading '+' then 7-15 digits, or a separated shape (area code + separators), to avoid
    // matching arbitrary number runs.
    private static readonly Regex Phone = new(
        @"(?<![\w+])\+[1-9]\d{6,14}(?!\d)|(?<![\w.+-])(?:\+?1[ .-]?)?(?:\(\d{3}\) ?|\d{3}[.-])\d{3}[.-]\d{4}(?![\w.-])",
        RegexOptions.Compiled);

    // Word-bounded so a longer identifier containing an IPv4 substring (GUID segment, hex string,
    // "v1.2.3.4"-style version) is not mangled. Exact 4-octet dotted quad.
    private static readonly Regex IPv4 = new(
        @"(?<![\w.])(?<![Vv]ersion[ :=]{1,2})\d{1,3}(?:\.\d{1,3}){3}(?![\w+-]|\.\w)",
        RegexOptions.Compiled);

    // Contains '::' (compressed form) or eight full hex groups.
    private static readonly Regex IPv6 = new(
        @"(?<![\w:.])(?=[0-9A-Fa-f:]*::|(?:[0-9A-Fa-f]{1,4}:){7})[0-9A-Fa-f:]{2,39}(?:%\w+)?(?![\w:])",
        RegexOptions.Compiled);

    /// <summary>
    /// Each of these is null when its input list has nothing long enough to match, and Redact then
    /// skips that pass.
    /// </summary>
    private readonly Regex? _knownUdids;
    private readonly Regex? _deviceNames;
    private readonly Regex? _userNames;
    private readonly Dictionary<string, string[]> _contactsByFirstWord;
    /// <summary>
    /// A fresh random key per instance, so UDID tokens agree only within one redactor's lifetime
    /// and differ between bundles.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(16);
    /// <summary>
    /// Case-insensitive so the lower- and upper-case spellings of one UDID share one cache entry;
    /// the HMAC input is upper-cased for the same reason.
    /// </summary>
    private readonly Dictionary<string, string> _udidTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<SupportBundleRedaction, int> _counts = [];

    /// <param name="deviceUdids">Known device UDIDs (from the device registry) — replaced with a stable
    /// token. Discovery-time UDIDs, which aren't in the registry yet, are still caught by generic
    /// hyphenated-UDID recognition.</param>
    /// <param name="deviceNames">Known device friendly names (e.g. "Patient's iPhone") — replaced with
    /// "[device]".</param>
    /// <param name="userNames">OS account names (e.g. "MACHINE\user"); only the leaf component is used,
    /// since the machine prefix is a host name.</param>
    /// <param name="contactNames">Real contact/profile display names harvested from the device
    /// databases. Matched at word boundaries and replaced by [contact].</param>
    public SupportBundleRedactor(
        IEnumerable<string> deviceUdids,
        IEnumerable<string> deviceNames,
        IEnumerable<string> userNames,
        IEnumerable<string>? contactNames = null)
    {
        // UDIDs are not word-bounded because a known UDID may sit inside a longer token such as a
        // path or file name.
        _knownUdids = Literals(deviceUdids, minLength: 8, wordBounded: false);
        _deviceNames = Literals(deviceNames, minLength: 2, wordBounded: true);
        _userNames = Literals(userNames.Select(LeafOfAccountName), minLength: 2, wordBounded: true);
        // Contacts are grouped by their first word so the scanner looks up each word of the line
        // once instead of testing every name; within a group the longest names come first so "Ann
        // Lee" wins over "Ann".
        _contactsByFirstWord = (contactNames ?? [])
            .OfType<string>()
            .Select(n => n.Trim())
            .Where(n => n.Length >= 2 && IsWordChar(n[0]))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .GroupBy(n => new string([.. n.TakeWhile(IsWordChar)]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(n => n.Length).ToArray(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>How many replacements of each category this redactor has performed so far.</summary>
    public IReadOnlyDictionary<SupportBundleRedaction, int> Counts => _counts;

    /// <summary>Returns <paramref name="line"/> with every recognized personal identifier replaced by
    /// a stable, non-reversible token.</summary>
    public string Redact(string line)
    {
        // Null and empty input are returned unchanged, so a null line yields null rather than an
        // exception.
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }

        // Known UDIDs run before the generic pattern so that registry UDIDs of any shape get the
        // same stable token.
        if (_knownUdids != null)
        {
            line = Replace(_knownUdids, line, SupportBundleRedaction.DeviceId, UdidToken);
        }

        line = Replace(ModernUdid, line, SupportBundleRedaction.DeviceId, UdidToken);
        // Profile paths and emails are replaced before the name passes, so a user or device name
        // inside a path or address is removed along with it and not counted twice.
        line = Replace(UserProfilePath, line, SupportBundleRedaction.UserFolder, _ => @"%USERPROFILE%");
        line = Replace(Email, line, SupportBundleRedaction.Email, _ => "[email]");
        if (_deviceNames != null)
        {
            line = Replace(_deviceNames, line, SupportBundleRedaction.DeviceName, _ => "[device]");
        }

        line = ReplaceContactNames(line);
        if (_userNames != null)
        {
            line = Replace(_userNames, line, SupportBundleRedaction.UserName, _ => "[user]");
        }

        // Phone and IP passes come last, after the name passes have consumed any digits inside
        // names and paths.
        line = Replace(Phone, line, SupportBundleRedaction.Phone, _ => "[phone]");
        line = Replace(IPv4, line, SupportBundleRedaction.IpAddress, IpToken);
        return Replace(IPv6, line, SupportBundleRedaction.IpAddress, IpToken);
    }

    private string Replace(Regex pattern, string line, SupportBundleRedaction category,
        Func<string, string?> token) =>
        pattern.Replace(line, match =>
        {
            string? replacement = token(match.Value);
            // A null token means "keep the match verbatim" and is not counted, as used for
            // loopback and unparsable IPs.
            if (replacement == null)
            {
                return match.Value;
            }
            _counts[category] = _counts.GetValueOrDefault(category) + 1;
            return replacement;
        });

    private string ReplaceContactNames(string line)
    {
        if (_contactsByFirstWord.Count == 0)
        {
            return line;
        }

        // The span lookup lets each candidate word be probed without allocating a substring.
        Dictionary<string, string[]>.AlternateLookup<ReadOnlySpan<char>> contactsByFirstWord =
            _contactsByFirstWord.GetAlternateLookup<ReadOnlySpan<char>>();
        // The builder is created only on the first hit, so a line with no contact names is
        // returned as the same string.
        StringBuilder? builder = null;
        int copied = 0;
        int index = 0;
        while (index < line.Length)
        {
            if (!IsWordChar(line[index]))
            {
                index++;
                continue;
            }
            int end = index;
            while (end < line.Length && IsWordChar(line[end]))
            {
                end++;
            }
            int start = index;
            // The candidate name must start at this word and end at a word boundary; "Ann" is not
            // matched inside "Annette".
            string? contactName = contactsByFirstWord.TryGetValue(line.AsSpan(start, end - start), out string[]? names)
                ? names.FirstOrDefault(n => line.AsSpan(start).StartsWith(n, StringComparison.OrdinalIgnoreCase)
                                            && (start + n.Length == line.Length || !IsWordChar(line[start + n.Length])))
                : null;
            if (contactName == null)
            {
                index = end;
                continue;
            }
            builder ??= new StringBuilder(line.Length);
            builder.Append(line, copied, start - copied).Append("[contact]");
            _counts[SupportBundleRedaction.ContactName] = _counts.GetValueOrDefault(SupportBundleRedaction.ContactName) + 1;
            // Scanning resumes after the replaced name, so its later words are not matched again.
            copied = index = start + contactName.Length;
        }
        return builder == null ? line : builder.Append(line, copied, line.Length - copied).ToString();
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Returns "udid-" plus the first 4 HMAC bytes as 8 lowercase hex digits, e.g. "udid-1a2b3c4d".
    /// </summary>
    private string UdidToken(string udid)
    {
        if (!_udidTokens.TryGetValue(udid, out string? token))
        {
            byte[] mac = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(udid.ToUpperInvariant()));
            token = "udid-" + Convert.ToHexStringLower(mac, 0, 4);
            _udidTokens[udid] = token;
        }
        return token;
    }

    /// <summary>Loopback, unspecified, and obviously-invalid addresses carry no identifying
    /// information and are far more useful to keep verbatim than scrubbing; anything else becomes
    /// "[ip]".</summary>
    private static string? IpToken(string candidate)
    {
        if (!IPAddress.TryParse(candidate, out IPAddress? address))
        {
            return null;
        }
        if (IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.IPv6None)
            || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
        {
            return null;
        }
        return "[ip]";
    }

    // Only the part after the last backslash (the machine prefix is a host name).
    private static string? LeafOfAccountName(string account)
    {
        if (account is null)
        {
            return null;
        }

        int separator = account.LastIndexOf('\\');
        return account[(separator + 1)..];
    }

    /// <summary>
    /// Longest values come first in the alternation so a name that is a prefix of another cannot
    /// win the match and leave a tail behind.
    /// </summary>
    private static Regex? Literals(IEnumerable<string> values, int minLength, bool wordBounded)
    {
        List<string> distinct = [.. values
            .Select(v => v?.Trim())
            .Where(v => v != null && v.Length >= minLength)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(v => v!.Length)
            .Select(v => Regex.Escape(v!))];
        if (distinct.Count == 0)
        {
            return null;
        }
        string alternation = string.Join('|', distinct);
        string pattern = wordBounded ? $@"(?<!\w)(?:{alternation})(?!\w)" : $"(?:{alternation})";
        return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
