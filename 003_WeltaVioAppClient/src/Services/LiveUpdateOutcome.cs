using System.Net;
using System.Net.Http;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The bounded result of establishing the live-update hub subscriptions: either both
/// subscriptions are wired (<see cref="Subscriptions"/>), or establishment stopped with a
/// retained, classified <see cref="FailureKind"/> and the last exception's identity
/// (<see cref="ExceptionType"/>/<see cref="StatusCode"/>/<see cref="Message"/>) — enough to
/// log an actionable cause without ever needing to re-read the device's document.
/// </summary>
internal sealed class LiveUpdateOutcome
{
    /// <summary>
    /// Private so only the two factories can build an outcome. That keeps Subscriptions non-null
    /// exactly when FailureKind is None and the exception fields are null.
    /// </summary>
    private LiveUpdateOutcome(
        LiveUpdateSubscriptions? subscriptions,
        LiveUpdateFailureKind failureKind,
        int attempts,
        string? exceptionType,
        int? statusCode,
        string? message)
    {
        Subscriptions = subscriptions;
        FailureKind = failureKind;
        Attempts = attempts;
        ExceptionType = exceptionType;
        StatusCode = statusCode;
        Message = message;
    }

    /// <summary>Non-null only when <see cref="Succeeded"/> is <see langword="true"/>.</summary>
    internal LiveUpdateSubscriptions? Subscriptions { get; }

    /// <summary>
    /// None on success. On failure it holds whatever kind the caller classified, set independently
    /// of the exception fields.
    /// </summary>
    internal LiveUpdateFailureKind FailureKind { get; }

    /// <summary>Total attempts made, counting the initial attempt and every retry.</summary>
    internal int Attempts { get; }

    /// <summary>The last failure's fully qualified type name, or <see langword="null"/> on success.</summary>
    internal string? ExceptionType { get; }

    /// <summary>The last failure's HTTP status code when the service returned one; otherwise <see langword="null"/>.</summary>
    internal int? StatusCode { get; }

    /// <summary>The last failure's own message (never an exception object); otherwise <see langword="null"/>.</summary>
    internal string? Message { get; }

    /// <summary>
    /// <see langword="true"/> once subscriptions are wired; <see langword="false"/> when
    /// establishment stopped without them (unreachable, rejected, timed out, or gave up
    /// after the bounded retries).
    /// </summary>
    internal bool Succeeded => Subscriptions is not null;

    /// <summary>
    /// The attempt count is the caller's. It includes the initial attempt, so the first-try success
    /// reports 1.
    /// </summary>
    internal static LiveUpdateOutcome Success(LiveUpdateSubscriptions subscriptions, int attempts)
        => new(subscriptions, LiveUpdateFailureKind.None, attempts, exceptionType: null, statusCode: null, message: null);

    /// <summary>
    /// A null exception is accepted. Type, status and message then stay null, and Describe prints
    /// "unknown" for the type.
    /// </summary>
    internal static LiveUpdateOutcome Failure(LiveUpdateFailureKind kind, int attempts, Exception? exception)
        => new(
            subscriptions: null,
            failureKind: kind,
            attempts: attempts,
            exceptionType: exception?.GetType().FullName,
            statusCode: StatusCodeOf(exception),
            message: exception?.Message);

    /// <summary>A bounded one-line cause description for the Diagnostics/log display.</summary>
    internal string Describe()
    {
        if (Succeeded)
        {
            return $"live updates connected after {Attempts} attempt(s)";
        }

        // Each optional part drops out when absent. For example, status 404 with message "Not
        // Found" renders " (HTTP 404) — Not Found" after the kind, attempt count and type.
        var status = StatusCode is not int code ? string.Empty : $" (HTTP {code})";
        var detail = string.IsNullOrEmpty(Message) ? string.Empty : $" — {Message}";
        return $"{FailureKind} after {Attempts} attempt(s): {ExceptionType ?? "unknown"}" + status + detail;
    }

    /// <summary>
    /// Walks the failure's own inner-exception chain for an HTTP status — the SignalR
    /// client surfaces the negotiate response's status inside a wrapper, so checking only
    /// the outermost exception would miss a 401/403/404 that is actually there.
    /// </summary>
    private static int? StatusCodeOf(Exception? exception)
    {
        // Returns the outermost status found. An HttpRequestException without a status is passed
        // over, so a deeper one can still supply it.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException { StatusCode: HttpStatusCode status })
            {
                return (int)status;
            }
        }

        // Nothing in the chain carried a status, or the exception itself was null.
        return null;
    }
}
