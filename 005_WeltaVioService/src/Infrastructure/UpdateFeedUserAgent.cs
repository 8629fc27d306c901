using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Utilities;
using WeltaVio.Service.Interfaces;
using System.Reflection;
using System.Text;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Composes the update-feed <c>User-Agent</c>; co-located with the client that sends it.</summary>
public sealed class UpdateFeedUserAgent : IUpdateFeedUserAgent
{
    private const string Product = "WeltaVio";

    private readonly IChannelDetector _channelDetector;
    private readonly IInstallIdProvider _installIds;
    private readonly ILicenseAggregator _licenses;
    private readonly string _version;
    private readonly string _os;

    public UpdateFeedUserAgent(
        IChannelDetector channelDetector,
        IInstallIdProvider installIds,
        ILicenseAggregator licenses)
        // The executing assembly's display version rather than the four-part file version numbers.
        : this(channelDetector, installIds, licenses,
            DisplayVersion.Format(Assembly.GetExecutingAssembly()), Environment.OSVersion.Version.ToString())
    {
    }

    /// <summary>Version and OS are injectable so the grammar is testable without reading
    /// <see cref="Environment.OSVersion"/> off the host.</summary>
    internal UpdateFeedUserAgent(
        IChannelDetector channelDetector,
        IInstallIdProvider installIds,
        ILicenseAggregator licenses,
        string version,
        string os)
    {
        _channelDetector = channelDetector ?? throw new ArgumentNullException(nameof(channelDetector));
        _installIds = installIds ?? throw new ArgumentNullException(nameof(installIds));
        _licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
        // Sanitized once here; the install id and customer id are sanitized on every Compose
        // because they can change.
        _version = Token(version);
        _os = Token(os);
    }

    public string Compose()
    {
        // Shape: WeltaVio/1.2.3 (Windows 10.0.26100.0; channel; i=id; l=cust).
        var sb = new StringBuilder()
            .Append(Product).Append('/').Append(_version)
            .Append(" (Windows ").Append(_os)
            .Append("; ").Append(_channelDetector.Detect())
            .Append("; i=").Append(Token(_installIds.GetInstallId()));

        // Only attached when the effective entitlement carries a customer id; a bare `l=` token
        // would still read as present.
        var customerId = _licenses.GetEffectiveEntitlement().CustomerId;
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            sb.Append("; l=").Append(Token(customerId));
        }

        return sb.Append(')').ToString();
    }

    /// <summary>Keeps only printable ASCII that needs no header escaping and cannot break the comment grammar;
    /// an empty result becomes <c>-</c>.</summary>
    private static string Token(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        // Drops space, control and non-ASCII characters and the comment delimiters; "a b(c)"
        // becomes "abc".
        var safe = new string(value.Where(c => c > 0x20 && c < 0x7F && c != '(' && c != ')' && c != ';').ToArray());
        return safe.Length == 0 ? "-" : safe;
    }
}
