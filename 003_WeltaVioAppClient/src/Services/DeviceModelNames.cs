/*
 * Turns an Apple product-type code into its marketing name through a fixed lookup table. Input
 * that is null, empty or blank becomes an empty string, and a code missing from the table comes
 * back unchanged.
 */
namespace WeltaVio.App.Client.Services;

/// <summary>Apple product-type codes ("iPhone15,2") to the names people know; unknown codes are shown as they are.</summary>
internal static class DeviceModelNames
{
    /// <summary>
    /// The table's keys compare case-insensitively, so "IPHONE15,2" and "iphone15,2" find the same
    /// entry as "iPhone15,2".
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["iPhone12,1"] = "iPhone 11",
        ["iPhone12,3"] = "iPhone 11 Pro",
        ["iPhone12,5"] = "iPhone 11 Pro Max",
        ["iPhone12,8"] = "iPhone SE (2nd generation)",
        ["iPhone13,1"] = "iPhone 12 mini",
        ["iPhone13,2"] = "iPhone 12",
        ["iPhone13,3"] = "iPhone 12 Pro",
        ["iPhone13,4"] = "iPhone 12 Pro Max",
        ["iPhone14,4"] = "iPhone 13 mini",
        ["iPhone14,5"] = "iPhone 13",
        ["iPhone14,2"] = "iPhone 13 Pro",
        ["iPhone14,3"] = "iPhone 13 Pro Max",
        ["iPhone14,6"] = "iPhone SE (3rd generation)",
        ["iPhone14,7"] = "iPhone 14",
        ["iPhone14,8"] = "iPhone 14 Plus",
        ["iPhone15,2"] = "iPhone 14 Pro",
        ["iPhone15,3"] = "iPhone 14 Pro Max",
        ["iPhone15,4"] = "iPhone 15",
        ["iPhone15,5"] = "iPhone 15 Plus",
        ["iPhone16,1"] = "iPhone 15 Pro",
        ["iPhone16,2"] = "iPhone 15 Pro Max",
        ["iPhone17,3"] = "iPhone 16",
        ["iPhone17,4"] = "iPhone 16 Plus",
        ["iPhone17,1"] = "iPhone 16 Pro",
        ["iPhone17,2"] = "iPhone 16 Pro Max",
        ["iPhone17,5"] = "iPhone 16e",
    };

    /// <summary>
    /// Only the lookup uses the trimmed code, so an unknown code is returned exactly as passed. For
    /// example, " iPhone15,2 " trims to a hit and yields "iPhone 14 Pro", but " iPad1,1 " comes
    /// back with its spaces.
    /// </summary>
    internal static string GetMarketingName(string? deviceModel) =>
        string.IsNullOrWhiteSpace(deviceModel)
            ? string.Empty
            : Names.TryGetValue(deviceModel.Trim(), out var name) ? name : deviceModel;
}
