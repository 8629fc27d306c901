using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Components.Banners;
using WeltaVio.App.Client.Components.Search;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// In-chat search bar. Debounces keystrokes (300 ms) and dispatches
/// <see cref="WebServiceClient.SearchMessagesAsync"/> against the IPC
/// search backend.
///
/// <list type="bullet">
///   <item><description>Hit-chain navigation works on the search results
///   (next / previous / 1-of-N pattern) and invokes
///   <see cref="ResultSelected"/> with the current hit.</description></item>
///   <item><description>The hits are also listed in a
///   <see cref="SearchResultsDrawer"/>, visible by default. Clicking a row
///   in the drawer fires the same <see cref="ResultSelected"/> callback as
///   Next/Previous/Recenter.</description></item>
///   <item><description>Closing the search via <see cref="SearchBanner"/>
///   resets the search state.</description></item>
/// </list>
/// </summary>
public partial class SearchBar : ComponentBase, IDisposable
{
    private string _query = string.Empty;
    private bool _searching;
    private bool _drawerVisible = true;

    private IReadOnlyList<SearchResultDto>? _results;
    private int _currentHitIndex;

    private CancellationTokenSource? _debounceCts;

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private WebServiceClient ServiceClient { get; set; } = default!;

    /// <summary>
    /// Debounce window in milliseconds. Query execution is aborted
    /// if the input text changes inside the window.
    /// </summary>
    [Parameter] public int DebounceMs { get; set; } = 300;

    /// <summary>Chat identifier to scope queries to.</summary>
    [Parameter] public string? ChatId { get; set; }

    /// <summary>
    /// Fired whenever a hit is selected — via next/previous/recenter or a
    /// drawer row click. The callback receives the matching hit row.
    /// </summary>
    [Parameter] public EventCallback<SearchResultDto> ResultSelected { get; set; }

    /// <summary>
    /// Optional term that the parent can pre-populate into the input;
    /// the search for it runs immediately.
    /// </summary>
    [Parameter] public string? SeedTerm { get; set; }

    /// <summary>
    /// Monotonic seed counter — increment each time you want the
    /// component to rerun the seeded search. Ignored if
    /// <see cref="SeedTerm"/> is null/empty.
    /// </summary>
    [Parameter] public int SeedToken { get; set; }

    protected override void OnInitialized()
    {
        // Only checks registration; the service is not resolved here.
        _entitlementRegistered = ServiceProvider.GetService(typeof(IEntitlementService)) is not null;
    }
    /// <summary>
    /// Set on initialization to indicate whether the
    /// <see cref="IEntitlementService"/> is registered; the paywall banner
    /// is only rendered when it is.
    /// </summary>
    private bool _entitlementRegistered;

    private string? _appliedChatId;
    private int _appliedSeedToken;

    protected override async Task OnParametersSetAsync()
    {
        // Ordinal compare, so any change of ChatId, including to or from null, clears the query,
        // results and drawer state of the previous chat.
        if (!string.Equals(_appliedChatId, ChatId, StringComparison.Ordinal))
        {
            _appliedChatId = ChatId;
            ResetSearchState();
        }

        // The seed only reruns when SeedToken changes; other parameter updates with the same token
        // leave the current search alone.
        if (_appliedSeedToken == SeedToken)
        {
            return;
        }

        // The token is recorded before the blank checks, so a token that arrives with no term or
        // no chat is used up and is not retried on a later render.
        _appliedSeedToken = SeedToken;

        if (string.IsNullOrWhiteSpace(SeedTerm) || string.IsNullOrWhiteSpace(ChatId))
        {
            return;
        }

        // A seed cancels any pending debounced keystroke search, so a late typed query cannot
        // replace the seeded results.
        _query = SeedTerm;
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        // The seeded search skips the debounce delay and runs at once, but still gets its own
        // token so later typing can cancel it.
        _debounceCts = new CancellationTokenSource();
        await RunSearchAsync(_query, _debounceCts.Token);
    }

    private void ResetSearchState()
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = null;
        _query = string.Empty;
        _results = null;
        _currentHitIndex = 0;
        _searching = false;
        _drawerVisible = true;
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? string.Empty;

        _debounceCts?.Cancel();
        _debounceCts?.Dispose();

        // Clearing the input drops the results, which hides the banner and drawer, and leaves no
        // pending search.
        if (string.IsNullOrWhiteSpace(_query))
        {
            _results = null;
            _currentHitIndex = 0;
            _searching = false;
            _debounceCts = null;
            return;
        }

        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;

        try
        {
            // Each keystroke cancels the previous delay, so only the last input inside the
            // DebounceMs window reaches the backend.
            await Task.Delay(DebounceMs, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        await RunSearchAsync(_query, token);
    }

    private async Task RunSearchAsync(string query, CancellationToken token)
    {
        _searching = true;
        // Explicit render so the status line appears while the backend call is still pending.
        StateHasChanged();

        try
        {
            var response = await ServiceClient.SearchMessagesAsync(
                query,
                ChatId,
                pageSize: 50,
                cancellationToken: token);

            // A newer keystroke or seed can cancel this token after the response has arrived; the
            // stale results are dropped so they never overwrite the newer search.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _results = response.Results;
            // A new result set always restarts the chain at the first hit.
            _currentHitIndex = 0;
        }
        catch (OperationCanceledException)
        {
            // silent — the user kept typing
        }
        finally
        {
            // When cancelled, the search that replaced this one owns the spinner, so _searching is
            // left as is rather than cleared.
            if (!token.IsCancellationRequested)
            {
                _searching = false;
                StateHasChanged();
            }
        }
    }

    private Task SelectPreviousHitAsync() => MoveHitAsync(-1);

    private Task SelectNextHitAsync() => MoveHitAsync(1);

    private Task MoveHitAsync(int delta)
    {
        if (_results is null || _results.Count == 0)
        {
            return Task.CompletedTask;
        }

        var count = _results.Count;
        // Double modulo keeps the index in range when stepping back from zero: with 5 hits, (0 -
        // 1) % 5 is -1, then (-1 + 5) % 5 = 4, so Previous wraps to the last hit.
        _currentHitIndex = ((_currentHitIndex + delta) % count + count) % count;
        return ResultSelected.InvokeAsync(_results[_currentHitIndex]);
    }

    /// <summary>
    /// Re-dispatches <see cref="ResultSelected"/> for the current hit so
    /// the page can re-seek; driven by the banner's recenter action.
    /// </summary>
private Task RecenterOnCurrentHitAsync()
    {
        if (_results is null || _results.Count == 0)
        {
            return Task.CompletedTask;
        }
        // Clamp guards the index against a result list shorter than the stored position.
        var index = Math.Clamp(_currentHitIndex, 0, _results.Count - 1);
        return ResultSelected.InvokeAsync(_results[index]);
    }

    private void CloseSearch()
    {
        ResetSearchState();
    }

    private void ToggleDrawer() => _drawerVisible = !_drawerVisible;

    private void CloseDrawer() => _drawerVisible = false;

    /// <summary>
    /// Syncs the chain position with the row clicked in the drawer, then
    /// raises <see cref="ResultSelected"/>.
    /// </summary>
    private Task OnDrawerHitSelectedAsync(SearchResultDto result)
    {
        if (_results is not null)
        {
            // Drawer rows are matched by reference or MessageId; a row not found leaves the chain
            // position unchanged but is still raised.
            var index = IndexOf(_results, result);
            if (index >= 0)
            {
                _currentHitIndex = index;
            }
        }

        return ResultSelected.InvokeAsync(result);
    }

    /// <summary>
    /// Returns the first index whose row is the same reference as the
    /// target or has the same <see cref="SearchResultDto.MessageId"/>.
    /// </summary>
    private static int IndexOf(
        IReadOnlyList<SearchResultDto> results,
        SearchResultDto target)
    {
        for (var i = 0; i < results.Count; i++)
        {
            if (ReferenceEquals(results[i], target))
            {
                return i;
            }

            if (string.Equals(results[i].MessageId, target.MessageId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Cancels any pending debounce or search so it does not render into a disposed component.
    /// </summary>
    public void Dispose()
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
    }
}
