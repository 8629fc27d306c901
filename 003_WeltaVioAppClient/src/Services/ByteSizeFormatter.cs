/*
 * Turns a byte count into an invariant-culture string in the largest 1024-based unit it reaches,
 * with one decimal place. Zero and negative counts become "0 B".
 */
using System.Globalization;

namespace WeltaVio.App.Client.Services;

internal static class ByteSizeFormatter
{
    private const long Kb = 1024;
    private const long Mb = 1048576;
    private const long Gb = 1073741824;
    private const long Tb = 1099511627776;

    internal static string Format(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }

        if (bytes >= Tb)
        {
            // The checks run from the largest unit down, so each value lands in exactly one unit.
            // For example, 1536 bytes fails the TB, GB and MB tests and formats as 1536/1024 =
            // "1.5 KB".
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)Tb:F1} TB");
        }

        if (bytes >= Gb)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)Gb:F1} GB");
        }

        if (bytes >= Mb)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)Mb:F1} MB");
        }

        if (bytes >= Kb)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)Kb:F1} KB");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
    }
}
