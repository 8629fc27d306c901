/*
 * Saves a support bundle through the settings client and turns the outcome into status text for
 * the panel. SaveAsync allows one save at a time through _busy and tells the parent when it starts
 * and stops. A successful response is kept in _result and its path is passed to OnSaved; every
 * other outcome sets _failed and a message. OpenFolderAsync uses the path from that saved result,
 * and Summary and RedactionSummary format a response's counts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Produces the single file we ask someone in trouble to attach.
/// </summary>
public partial class SupportBundle
{
    private const string SaveFailed =
        "The support bundle could not be saved. Try again. If it keeps failing, email us without it.";

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Parameter] public EventCallback<string> OnSaved { get; set; }
    [Parameter] public EventCallback<bool> OnBusyChanged { get; set; }

    private bool _busy;
    private bool _failed;
    private string _status = string.Empty;
    private SaveSupportBundleResponse? _result;

    /// <summary>What the result panel says about the file, in one line of prose.</summary>
    internal static string Summary(SaveSupportBundleResponse result)
    {
        // Totals the per-category counts, so Phone 2 and Email 1 give 3.
        var redacted = result.Redactions.Values.Sum();
        // For example, 4 files included, 2 omitted and 3 redactions read "4 files included · 2
        // left out · 3 items replaced", and 1 file with nothing omitted or redacted reads "1 file
        // included · nothing replaced".
        var summary = Count(result.IncludedFiles.Count, "file", "included");
        if (result.OmittedFiles.Count > 0)
        {
            summary += $" · {result.OmittedFiles.Count} left out";
        }

        return summary + (redacted == 0
            ? " · nothing replaced"
            : " · " + Count(redacted, "item", "replaced"));
    }

    /// <summary>
    /// Only exactly 1 stays singular, so 0 gives "0 files".
    /// </summary>
    private static string Count(int n, string noun, string verb) =>
        $"{n} {noun}{(n == 1 ? "" : "s")} {verb}";

    internal static string RedactionSummary(
        IReadOnlyDictionary<SupportBundleRedaction, int> counts)
    {
        // Goes through the enum in declaration order, not dictionary order, so the output order is
        // stable. A category missing from counts counts as zero, and the indexer is reached only
        // for keys that passed the filter. For example, only Email at 2 gives "email addresses:
        // 2".
        var parts = Enum.GetValues<SupportBundleRedaction>()
            .Where(c => counts.GetValueOrDefault(c) > 0)
            .Select(c => $"{Label(c)}: {counts[c]}")
            .ToList();
        return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
    }

    /// <summary>
    /// Any category not named here, including values added later, is labelled "network addresses".
    /// </summary>
    private static string Label(SupportBundleRedaction category) => category switch
    {
        SupportBundleRedaction.Phone => "phone numbers",
        SupportBundleRedaction.Email => "email addresses",
        SupportBundleRedaction.UserFolder => "user folder paths",
        SupportBundleRedaction.UserName => "account names",
        SupportBundleRedaction.DeviceName => "device names",
        SupportBundleRedaction.DeviceId => "device IDs",
        SupportBundleRedaction.ContactName => "contact names",
        _ => "network addresses"
    };

    private async Task SaveAsync()
    {
        // A second click during a save returns at once instead of starting another request.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _failed = false;
        _status = "Copying recent logs and replacing names and numbers. This takes a few seconds.";
        _result = null;
        await OnBusyChanged.InvokeAsync(true);
        StateHasChanged();

        // Hands control back so the busy status can render before the client call runs.
        await Task.Yield();
        try
        {
            // With no ISettingsClient registered, the response is null and the save counts as
            // failed.
            var response = ServiceProvider.GetService(typeof(ISettingsClient)) is ISettingsClient client
                ? await client.SaveSupportBundleAsync()
                : null;
            // Success needs both the flag and a non-empty path, because OnSaved and the reveal
            // command both use the path.
            if (response is { Success: true, BundlePath.Length: > 0 })
            {
                _result = response;
                _status = "Saved.";
                await OnSaved.InvokeAsync(response.BundlePath);
            }
            else
            {
                _failed = true;
                // The service's own message is used when it is non-empty; otherwise the generic
                // text.
                _status = response?.ErrorMessage is { Length: > 0 } error ? error : SaveFailed;
            }
        }
        catch (Exception)
        {
            _failed = true;
            _status = SaveFailed;
        }
        finally
        {
            // The parent is told the work has ended on every path, including failures.
            _busy = false;
            await OnBusyChanged.InvokeAsync(false);
        }
    }

    private async Task OpenFolderAsync()
    {
        try
        {
            // The shell receives a single string: the command prefix followed directly by the path
            // from the last successful save.
            await Js.InvokeVoidAsync("weltavioShellInterop.postToShell", "app.support.reveal:" + _result?.BundlePath);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException)
        {
            // No shell, or no file manager to open: the path is on the screen, which is
            // all anyone can do with it.
            _status = "The folder could not be opened. The path is shown below.";
        }
    }
}
