using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Services.Diagnostics;

/// <summary>
/// Names the exceptions the Blazor circuit may surface that are NOT real faults,
/// so the error boundary can omit the exception visualizer instead of painting over the shell.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><term>Disposed-render invocation</term><description>A <see cref="ComponentBase"/> invocation
/// (e.g. <c>StateHasChanged</c> on a timer callback) racing the disposal of the component
/// that owns the timer.</description></item>
/// <item><term>Deferred-select tear-down</term><description>An InputSelect/value setter that
/// races route-driven component teardown and rebuild.</description></item>
/// <item><description>The token-decode parse rejection raised through
/// <c>JwtValidationExceptionConverter</c> (the <c>JsonException: ... is an invalid end of a number</c>
/// family); rejected input, not a crash.</description></item>
/// </list>
/// </remarks>
public interface IBenignExceptionClassifier
{
    /// <summary>True when <paramref name="exception"/> is a known benign Blazor noise exception.</summary>
    bool IsBenign(Exception exception);
}

#if false // A second BenignExceptionClassifier: the one in BenignExceptionClassifier.cs is built (its rule constructor is called).
/// <summary>
/// Default, marker-based IBenignExceptionClassifier. Narrow by design — an exact exception
/// type match plus trace/message markers that only the known-benign call sites produce.
/// Anything not recognised returns false and falls through to the shell's exception
/// visualizer as a real fault.
/// </summary>
public sealed partial class BenignExceptionClassifier : IBenignExceptionClassifier
{
    /// <summary>
    /// Order matters: the broad JSON and token checks run first, then disposed-object text, then
    /// component identity, then trace markers.
    /// </summary>
    public bool IsBenign(Exception exception)
    {
        // A null exception is never benign, so callers still treat it as a fault.
        if (exception is null)
        {
            return false;
        }

        // The converter's rejected token parse: input we reject, not a crash.
        if (IsBenignJsonParseRejection(exception) || ReferencesJwtPayloadKey(exception))
        {
            return true;
        }

        // Disposed-context and closed-writer rejections, matched on the exception's own text.
        if (exception is ObjectDisposedException disposed)
        {
            // Full ToString is searched, so the markers match inner exceptions and stack text too.
            var text = disposed.ToString();
            if (text.Contains("Cannot access a disposed context instance", StringComparison.Ordinal)
                || text.Contains("Cannot write to a closed TextWriter", StringComparison.Ordinal))
            {
                return true;
            }
        }

        // A disposed-component invocation, recognised only together with a component signature
        // (the exception's own trace, or a sanctioned component name). A bare
        // ObjectDisposedException that names no component stays a real fault.
        if (IsDisposedInvocationAgainstComponent(exception))
        {
            return true;
        }

        // A second full-text pass covers exception types the earlier checks ignored.
        var text2 = exception.ToString();

        // Deferred-select tear-down: an InputSelect value setter racing route-driven
        // component teardown/rebuild. Distinctive trace markers of that family.
        if (text2.Contains("BindConverter", StringComparison.Ordinal)
            && text2.Contains("InputSelect", StringComparison.Ordinal)
            || (text2.Contains("dropped child vnode", StringComparison.Ordinal))
            || (text2.Contains("parentElement", StringComparison.Ordinal)
                && text2.Contains("null", StringComparison.Ordinal)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the exception is an invocation on a disposed component context:
    /// a <c>NotifyRenderCompletionException</c> whose <c>ToString</c> carries the component namespace,
    /// or an <c>ObjectDisposedException</c> tagged with a sanctioned component name.
    /// </summary>
    private static bool IsDisposedInvocationAgainstComponent(Exception exception)
    {
        // Matched by simple type name, so any type named NotifyRenderCompletionException qualifies
        // regardless of namespace.
        var exceptionTypeName = exception.GetType().Name;
        var isRendererDispatch = string.Equals(
            exceptionTypeName,
            "NotifyRenderCompletionException",
            StringComparison.Ordinal);
        var isDisposed = exception is ObjectDisposedException;
        if (!isRendererDispatch && !isDisposed)
        {
            return false;
        }

        // Only renderer-dispatch exceptions may qualify through the namespace marker; disposed
        // ones need a listed name.
        var text = exception.ToString();
        // The exception's own trace names the component.
        var traceMentionsComponent = text.Contains(ComponentNamespaceMarker, StringComparison.Ordinal);
        // A disposed-object throw carries no component signature of its own, so it must be named
        // for the classifier to treat it as benign.
        var namedMatches = isDisposed && DisposedComponentNames.Contains(DisposedComponentName(exception));

        // Example: an ObjectDisposedException whose trace names a component but not a listed name
        // returns false here.
        return (isRendererDispatch && traceMentionsComponent) || namedMatches;
    }

    /// <summary>The client's sanctioned components that can dispose against a pending timer dispatch.</summary>
    /// <remarks>Kept narrow: an unnamed ObjectDisposedException is never benign-by-identity.</remarks>
    private static readonly HashSet<string> DisposedComponentNames = new(StringComparer.Ordinal)
    {
        "OwnerReflectionsPanel",
    };

    /// <summary>Source identity marker: the components' namespace.</summary>
    private const string ComponentNamespaceMarker = "WeltaVio.App.Client.Components.";

    /// <summary>
    /// True for the System.Text.Json parse rejection
    /// "JsonException: ... is an invalid end of a number". Input we rejected, not a crash.
    /// </summary>
    private static bool IsBenignJsonParseRejection(Exception exception)
    {
        // The second check already covers the first, since any full name contains the short one.
        if (ContainsMarker(exception, "System.Text.Json.JsonException")
            || ContainsMarker(exception, "JsonException"))
        {
            if (ContainsMarker(exception, "invalid end of a number"))
            {
                return true;
            }
        }

        // Any exception whose text mentions the converter is benign, whatever its type or message.
        return ContainsMarker(exception, "JwtValidationExceptionConverter");
    }

    private static bool ReferencesJwtPayloadKey(Exception exception)
    {
        var exceptionTypeName = exception.GetType().Name;
        // Only an exception whose simple type name is exactly JsonException is considered here.
        if (!string.Equals(exceptionTypeName, "JsonException", StringComparison.Ordinal))
        {
            return false;
        }

        var text = exception.ToString();
        // "exp" and "sub" are plain substring checks, so they also hit longer words such as
        // "expected" or "subject" when Payload appears.
        return ContainsMarker(exception, "invalid end of a number")
            || ContainsMarker(exception, "JwtValidationException")
            || (text.Contains("exp", StringComparison.Ordinal) && text.Contains("Payload", StringComparison.Ordinal))
            || (text.Contains("sub", StringComparison.Ordinal) && text.Contains("Payload", StringComparison.Ordinal));
    }

    /// <summary>
    /// Ordinal, case-sensitive search over the whole ToString output, including inner exceptions.
    /// </summary>
    private static bool ContainsMarker(Exception exception, string marker)
    {
        return exception.ToString().Contains(marker, StringComparison.Ordinal);
    }
}
#endif
