using System.Text.RegularExpressions;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Tells a device's real identity (name, model, version) from the placeholder text the UI and the
/// detector show when none is known ("Device", "Device 1a2b3c4d", "Unknown Model"…), so that a
/// placeholder is never persisted over, or in place of, a real value.
/// </summary>
public static class DeviceDisplayName
{
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Device", "Apple device", "Unknown Device", "Unknown Model", "Unknown Version", "Unknown"
    };

    // The UDID-prefix fallback: "Device " followed by the first eight characters of the UDID.
    private static readonly Regex UdidPrefixFallback = new(@"^Device [0-9A-Fa-f-]{8}$", RegexOptions.CultureInvariant);

    /// <summary>The trimmed value, or null when it is blank or a placeholder.</summary>
    public static string? NormalizeIdentityForPersistence(string? value)
    {
        var trimmed = value?.Trim();
        return IsPersistableIdentitySentinel(trimmed) ? null : trimmed;
    }

    /// <summary>A name fit to show: the trimmed value, or null so the caller falls through to its next candidate.</summary>
    public static string? SafeName(string? value) => NormalizeIdentityForPersistence(value);

    /// <summary>True when the value carries no identity: blank, or a placeholder.</summary>
    public static bool IsPersistableIdentitySentinel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;
        var trimmed = value.Trim();
        return Placeholders.Contains(trimmed) || UdidPrefixFallback.IsMatch(trimmed);
    }
}
