/*
 * Decides whether the Service at an origin may be attached to. VerifyAsync gets the Service's
 * identity through the identify delegate. It then passes the shell version, the Service version,
 * the port, the enforce flag and the content root to ShellVersionGuard.Evaluate. The result maps
 * to one of three outcomes: NotReady when the identity cannot be read, Refused when the guard
 * refuses a mismatch, and Verified otherwise.
 */
using Serilog;
using WeltaVio.App.Shell.TitleBar;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Startup;

/// <summary>The verification a freshly acquired Service endpoint resolved to.</summary>
internal readonly record struct ShellVerificationResult(
    ShellVerificationOutcome Outcome,
    string? ServiceVersion,
    string Message);

internal sealed class ShellServiceVerifier
{
    private readonly Func<string, CancellationToken, Task<ShellServiceIdentity>> _identify;
    private readonly string _shellVersion;
    /// <summary>
    /// Passed through to the guard, so whether a mismatch is refused is decided by the guard's
    /// verdict, not here.
    /// </summary>
    private readonly bool _enforce;

    internal ShellServiceVerifier(
        Func<string, CancellationToken, Task<ShellServiceIdentity>> identify,
        string shellVersion,
        bool enforce)
    {
        _identify = identify ?? throw new ArgumentNullException(nameof(identify));
        _shellVersion = shellVersion;
        _enforce = enforce;
    }

    internal async Task<ShellVerificationResult> VerifyAsync(
        string origin,
        int port,
        CancellationToken cancellationToken)
    {
        ShellServiceIdentity identity;
        try
        {
            // ConfigureAwait(true) resumes on the captured context. The catch below has no filter,
            // so every exception, cancellation included, becomes NotReady.
            identity = await _identify(origin, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // A listener that is bound but not yet answering. Poll again rather than fail.
            Log.Debug(exception, "[Shell] Could not read the Service identity on port {Port}; will retry.", port);
            // NotReady carries no version and an empty message, which tells the caller to poll
            // again.
            return new ShellVerificationResult(ShellVerificationOutcome.NotReady, null, string.Empty);
        }

        var decision = ShellVersionGuard.Evaluate(_shellVersion, identity.Version, port, _enforce, identity.ContentRoot);
        if (!decision.Matched)
        {
            // A mismatch whose verdict is not Refuse is logged as a warning and then falls through
            // to Verified.
            var refusing = decision.Verdict == ShellVersionVerdict.Refuse;
            Log.Write(
                refusing ? Serilog.Events.LogEventLevel.Error : Serilog.Events.LogEventLevel.Warning,
                "[Shell] {Disposition}: shell {ShellVersion}, service {ServiceVersion} on port {Port} from {ContentRoot}.",
                refusing ? "Refusing to attach" : "Version mismatch permitted in this build",
                _shellVersion,
                decision.ServiceVersion ?? "unidentified",
                port,
                identity.ContentRoot ?? "unknown");

            if (refusing)
            {
                return new ShellVerificationResult(
                    ShellVerificationOutcome.Refused,
                    decision.ServiceVersion,
                    decision.Message);
            }
        }

        // Verified still carries the Service version the guard reported, but its message is empty.
        return new ShellVerificationResult(ShellVerificationOutcome.Verified, decision.ServiceVersion, string.Empty);
    }
}
