/*
 * Gatekeeps shell navigation: each navigation start is evaluated by the pinned-origin policy, and
 * a cancelled one is reported to the navigation target. Layout decisions are delegated to the
 * breakpoints. Static helpers derive the single-instance mutex and activation pipe names from the
 * current workspace. They use the bare names for "default" and add a workspace suffix otherwise,
 * so each workspace gets its own names.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using Shared.Environment;

namespace WeltaVio.App.Client.Shell;

internal sealed class WebView2ShellHost
{
    private const string ActivationPipeStem = "WeltaVio.App.Client.Shell.Activation";
    private const int PipeSuffixMaxLength = 63;

    private readonly PinnedOriginNavigationPolicy _navigationPolicy;
    private readonly IShellNavigationTarget _navigationTarget;

    /// <summary>Workspace-scoped mutex name. Default returns the bare legacy name.</summary>
    internal static string SingleInstanceMutexName => NameFor(EnvironmentalTruth.CurrentWorkspace);

    /// <summary>Workspace-scoped activation-pipe name. Default returns the bare legacy name.</summary>
    internal static string ActivationPipeName => PipeNameFor(EnvironmentalTruth.CurrentWorkspace);

    /// <summary>
    /// The mutex name embeds the workspace text unchanged, unlike the pipe name, which is
    /// sanitized.
    /// </summary>
    internal static string NameFor(string workspace)
        => workspace == "default"
            ? "Local\\WeltaVio.App.Client.Shell.SingleInstance"
            : $@"Local\WeltaVio.App.Client.Shell.SingleInstance.{workspace}";

    internal static string PipeNameFor(string workspace)
        => workspace == "default"
            ? ActivationPipeStem
            : $"{ActivationPipeStem}.{SanitizePipeSuffix(workspace)}";

    /// <summary>
    /// Replaces every character other than ASCII letters, digits, '_', '-' and '.' with '-', then
    /// truncates to 63 characters. For example, "my ws/1" becomes "my-ws-1".
    /// </summary>
    private static string SanitizePipeSuffix(string workspace)
    {
        // Windows named-pipe names reject some characters (\ / : * ? " < > |).
        var sb = new StringBuilder(workspace.Length);
        foreach (var c in workspace)
        {
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '-');
        }
        var sanitized = sb.ToString();
        return sanitized.Length <= PipeSuffixMaxLength
            ? sanitized
            : sanitized[..PipeSuffixMaxLength];
    }

    internal WebView2ShellHost(
        PinnedOriginNavigationPolicy navigationPolicy,
        IShellNavigationTarget navigationTarget,
        bool isDemoMode = false)
    {
        _navigationPolicy = navigationPolicy ?? throw new ArgumentNullException(nameof(navigationPolicy));
        _navigationTarget = navigationTarget ?? throw new ArgumentNullException(nameof(navigationTarget));
        IsDemoMode = isDemoMode;
    }

    internal bool IsDemoMode { get; }

    internal NavigationDecision OnNavigationStarting(string targetUri)
    {
        var decision = _navigationPolicy.Evaluate(targetUri);
        if (decision == NavigationDecision.Cancel)
        {
            // A null target is reported as an empty string. Evaluate always cancels null, because
            // IsNullOrWhiteSpace is true for it.
            _navigationTarget.CancelNavigation(targetUri ?? string.Empty);
        }

        return decision;
    }

    internal ResponsiveLayoutMode ResolveLayout(double widthPx) =>
        ResponsiveBreakpoints.Resolve(widthPx);
}
