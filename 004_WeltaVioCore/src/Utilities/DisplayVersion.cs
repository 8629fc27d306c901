/*
 * Builds a short version label from assembly metadata. The reflection overload reads the
 * informational version, the file version and a "CommitDate" metadata entry, then passes them to
 * the string overload. That overload prefers the file version and appends the commit time when it
 * parses.
 */
using System.Globalization;
using System.Reflection;

namespace WeltaVio.Core.Utilities;

public static class DisplayVersion
{
    public static string Format(
        Assembly assembly)
    {
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        var fileVersion = assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()
            ?.Version;

        var commitDate = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(
                a => string.Equals(
                    a.Key,
                    "CommitDate",
                    StringComparison.Ordinal))
            ?.Value;

        return Format(
            informationalVersion,
            fileVersion,
            commitDate);
    }

    public static string Format(
        string? informationalVersion,
        string? fileVersion,
        string? commitDate)
    {
        var label = BuildLabel(
            informationalVersion,
            fileVersion);

        // A null, empty or unparseable commit date returns only the label, such as "v1.1.41.7138".
        if (!DateTimeOffset.TryParse(
            commitDate,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed))
        {
            return label;
        }

        // LocalDateTime converts to the machine's own time zone, so the stamp can differ between
        // machines.
        return label +
               "." +
               parsed.LocalDateTime.ToString(
                   "yyMMdd.HHmm",
                   CultureInfo.InvariantCulture);
    }

    private static string BuildLabel(
        string? informationalVersion,
        string? fileVersion)
    {
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            return "v" + fileVersion;
        }

        // Without a file version, everything after '+' is dropped: "1.1.41+abc" becomes "v1.1.41".
        // If both values are missing, the label is just "v".
        var raw = informationalVersion ?? string.Empty;
        var plus = raw.IndexOf('+');

        if (plus < 0)
        {
            return "v" + raw;
        }

        return "v" + raw.Substring(0, plus);
    }
}
