/*
 * Compares the Shell's version string with the one a service reports and decides whether to
 * attach, building operator-facing text when the two differ. An exact ordinal match against the
 * trimmed reported value attaches with an empty message. Otherwise the message names both
 * versions, the port and, if one is given, the service's content root. When enforce is false, a
 * mismatch still attaches, but Matched is false and the warning text is returned.
 */
using WeltaVio.App.Client.Services;
using Shared.Environment;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// The result of comparing the exact application version of the Shell and the service.
/// </summary>
internal readonly record struct ShellVersionDecision(
    ShellVersionVerdict Verdict,
    string ServiceVersion,
    bool Matched,
    string Message);

internal static class ShellVersionGuard
{
    internal const string UnidentifiedServiceVersion = "unidentified";

    internal static ShellVersionDecision Evaluate(
        string shellVersion,
        string serviceVersion,
        int port,
        bool enforce,
        string? serviceContentRoot = null)
    {
        // A blank or whitespace report becomes null, so it is treated as unidentified and printed
        // as UnidentifiedServiceVersion in the message.
        var reported = string.IsNullOrWhiteSpace(serviceVersion) ? null : serviceVersion.Trim();

        if (string.Equals(shellVersion, reported, StringComparison.Ordinal))
        {
            return new(ShellVersionVerdict.Attach, reported!, true, string.Empty);
        }

        var installOrigin = string.IsNullOrWhiteSpace(serviceContentRoot)
            ? string.Empty
            : $"It is running from {serviceContentRoot.Trim()}\n";

        // The opening sentence depends on whether any version was reported, and the closing advice
        // depends on enforce.
        var message =
            (reported is null
                ? "WeltaVio could not identify the background service answering on this machine."
                : "WeltaVio found a different version of its background service already running.")
            + $"\n\nThis app is {shellVersion}.\n"
            + $"The service answering on port {port} is {reported ?? UnidentifiedServiceVersion}.\n"
            + $"{installOrigin}"
            + "\n"
            + (enforce
                ? "WeltaVio will not connect to it, because it would show you that service's data and settings."
                : "This is a DEBUG build, so WeltaVio is connecting anyway — a Release build would refuse.")
            + "\n\nClose the other copy of WeltaVio — including any running from a development build — then start WeltaVio again.";

        // Without enforcement it attaches anyway; never silently.
        return new(enforce ? ShellVersionVerdict.Refuse : ShellVersionVerdict.Attach,
            reported!, false, message);
    }
}
