namespace WeltaVio.App.Client.Services;

/// <summary>
/// One shared <c>POST /api/session</c> for concurrent callers: while a reissue is in flight every
/// caller awaits the same request and reads the same <c>{"token","scheme"}</c> body.
/// </summary>
internal static class WebSessionSingleFlight
{
    private static readonly object Gate = new();
    private static Task<string>? _inFlight;

    internal static Task<string> ReissueJsonAsync(HttpClient httpClient, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        Task<string> shared;
        lock (Gate)
        {
            // The shared request is not tied to any one caller's token, so one caller giving up
            // does not cancel it for the others.
            shared = _inFlight ?? Start(httpClient);
        }

        return shared.WaitAsync(cancellationToken);
    }

    // Called under the gate.
    private static Task<string> Start(HttpClient httpClient)
    {
        var started = PostAsync(httpClient);
        _inFlight = started;
        // Once it settles the next caller starts a fresh request.
        _ = started.ContinueWith(
            done => { lock (Gate) { if (ReferenceEquals(_inFlight, done)) _inFlight = null; } },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return started;
    }

    private static async Task<string> PostAsync(HttpClient httpClient)
    {
        using var response = await httpClient.PostAsync(WeltaVio.Core.Api.ApiEndpoints.Web.Session, content: null).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }
}
