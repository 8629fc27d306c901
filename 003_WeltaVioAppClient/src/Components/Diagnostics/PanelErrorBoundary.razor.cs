using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services.Diagnostics;

namespace WeltaVio.App.Client.Components.Diagnostics;

public partial class PanelErrorBoundary : ComponentBase
{
    internal const string ErrorCardTestId = "panel-error";
    internal const string RetryButtonTestId = "panel-error-retry";

    private ErrorBoundary? _boundary;
    private int _recoverGeneration;
    /// <summary>
    /// The exception already logged; ErrorContent can render more than once for the same failure,
    /// and this keeps it to one report.
    /// </summary>
    private Exception? _reported;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string PanelName { get; set; } = string.Empty;

    [Parameter]
    public string? Message { get; set; }

    [Parameter]
    public string? TestId { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Resolved per access through GetService so a tree without the service registered falls back
    /// rather than failing injection.
    /// </summary>
    private IClientErrorLog ErrorLog =>
        Services.GetService(typeof(IClientErrorLog)) as IClientErrorLog
        ?? FallbackErrorLog;

    private IBenignExceptionClassifier BenignClassifier =>
        Services.GetService(typeof(IBenignExceptionClassifier)) as IBenignExceptionClassifier
        ?? FallbackClassifier;

    private string Title =>
        string.IsNullOrWhiteSpace(PanelName)
            ? "This panel couldn't load."
            : PanelName + " couldn't load.";

    private bool HandleCaught(Exception exception)
    {
        try
        {
            var benign = BenignClassifier.IsBenign(exception);
            // Reference comparison: a new exception instance is reported even if it equals the
            // earlier one.
            if (!ReferenceEquals(_reported, exception))
            {
                _reported = exception;
                var source = benign ? SourceName + " (benign)" : SourceName;
                // Not awaited, because this runs during render; the source gains a " (benign)"
                // suffix so benign failures stay distinguishable in the log.
                ErrorLog.ReportAsync(exception, source);
            }

            // A benign exception renders no error card, leaving the panel area empty.
            return benign;
        }
        catch (Exception)
        {
            // The diagnostics path must never itself crash the shell.
            return false;
        }
    }

    private string SourceName =>
        string.IsNullOrWhiteSpace(PanelName) ? nameof(PanelErrorBoundary) : PanelName;

    private Task RetryAsync() => RecoverAsync();

    /// <summary>
    /// Recovers an error-hosted panel to a clean re-render.
    /// <see cref="ErrorBoundary.Recover"/> clears the recorded
    /// exception; changing the boundary's key then forces a genuinely fresh child
    /// render instead of reusing a subtree whose component instance a
    /// render fragment cannot recreate.
    /// </summary>
    private Task RecoverAsync()
    {
        // Cleared so a failure after retry is reported again even if the same instance is thrown.
        _reported = null;
        _boundary?.Recover();
        // A new key makes the renderer discard the old boundary and its children and build them
        // fresh.
        _recoverGeneration++;
        StateHasChanged();
        return Task.CompletedTask;
    }

    // A tree without these services registered still gets working fallbacks.
    private static readonly IClientErrorLog FallbackErrorLog = new NullClientErrorLog();
    private static readonly IBenignExceptionClassifier FallbackClassifier =
        new BenignExceptionClassifier(Array.Empty<BenignExceptionRule>());
}
