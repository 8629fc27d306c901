/*
 * Reads Apple device-support availability over HTTP and forwards availability pushes from the
 * event hub. GetHealthAsync sends GET /api/health/apple through the unauthorized-retry ladder,
 * using BuildRequest to attach the current bearer token. A non-success status or a body with
 * Success false becomes null. GetStateAsync wraps this, turns any exception into null as well, and
 * maps the response state. SubscribeStateChanged forwards an available push as Present; an
 * unavailable push starts a health probe, whose result (or Unknown) is forwarded.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WeltaVio.Core.IPC.Messages.Responses;
using WeltaVio.Devices.Contracts.IPC.Events;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;

namespace WeltaVio.App.Client.Services;

// HttpClient + WebEventHubClient over the availability surface. `GET
// /api/health/apple` rides the unauthorized-retry ladder; the push rides the
// event hub.
internal sealed class HttpAppleAvailabilityClient : IAppleAvailabilityClient
{
    internal const string UsbmuxdStateChangedMethod = "UsbmuxdStateChanged";

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON property names bind to the response type's
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly WebEventHubClient _hub;

    internal HttpAppleAvailabilityClient(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        WebEventHubClient hub,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The ladder is built on the same token store that BuildRequest reads.
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
    }

    // null on any non-success, so the unknown treatment keeps the honest
    // baseline.
    public async Task<AppleSupportState?> GetStateAsync(
        CancellationToken cancellationToken = default)
    {
        GetAppleAvailabilityResponse response;
        try
        {
            response = await GetHealthAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Every exception, including cancellation, is collapsed to null, so callers never see
            // a fault from this method.
            return null;
        }

        return response is null
            ? null
            : AppleSupportStateMapping.ToSupportState(response.State);
    }

    public async Task<GetAppleAvailabilityResponse?> GetHealthAsync(
        CancellationToken cancellationToken = default)
    {
        // The using disposes the response only after its body has been read below.
        using var response = await _ladder.SendAsync(BuildRequest, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        var body = JsonSerializer.Deserialize<GetAppleAvailabilityResponse>(json, DeserializeOptions);
        // A literal JSON null deserializes to null, and a body reporting Success false is also
        // treated as no answer.
        return body is not null && body.Success ? body : null;
    }

    private HttpRequestMessage BuildRequest()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/health/apple");
        // The token is read when the request is built, and a null or whitespace token sends the
        // request without an Authorization header.
        var token = _tokenStore.CurrentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    public IDisposable SubscribeStateChanged(Action<AppleSupportState> onStateChanged)
    {
        ArgumentNullException.ThrowIfNull(onStateChanged);
        return _hub.On<UsbmuxdStateChangedEvent>(
            UsbmuxdStateChangedMethod,
            payload => OnStateChanged(payload, onStateChanged));
    }

    private void OnStateChanged(UsbmuxdStateChangedEvent payload, Action<AppleSupportState> onStateChanged)
    {
        if (!payload.IsAvailable)
        {
            // The probe is not awaited, so the hub handler returns at once and the callback fires
            // later, after the probe completes.
            _ = ProbeAndForwardAsync(onStateChanged);
            return;
        }

        // An available push is taken verbatim.
        onStateChanged(AppleSupportState.Present);
    }

    // An unavailable push is followed by a health probe; an unreadable probe
    // leaves the honest baseline.
    private async Task ProbeAndForwardAsync(Action<AppleSupportState> onStateChanged)
    {
        // No cancellation token is passed, so the probe runs until the request finishes.
        var state = await GetStateAsync().ConfigureAwait(false);
        onStateChanged(state ?? AppleSupportState.Unknown);
    }
}
