/*
 * Sends client log entries to the server as fire-and-forget JSON POSTs, and provides a no-op
 * singleton for when nothing should be sent. Log drops blank messages, then starts PostAsync
 * without awaiting it, so the caller returns at once. PostAsync reads the bearer token at send
 * time and swallows every failure.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using WeltaVio.Core.Api;

namespace WeltaVio.App.Client.Services;
internal sealed class NullClientDiagnosticsLog : IClientDiagnosticsLog
{
    internal static readonly NullClientDiagnosticsLog Instance = new();

    private NullClientDiagnosticsLog()
    {
    }

    public void Log(ClientLogLevel level, string category, string message, string? deviceUdid = null)
    {
    }
}

internal sealed class ClientDiagnosticsLog : IClientDiagnosticsLog
{
    internal const string LiveUpdatesCategory = "LiveUpdates";

    private readonly HttpClient _http;
    private readonly Func<string> _tokenProvider;

    internal ClientDiagnosticsLog(HttpClient http, Func<string> tokenProvider)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
    }

    public void Log(ClientLogLevel level, string category, string message, string? deviceUdid = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The task is discarded, so the caller never learns whether the entry arrived, and no
        // exception from the send reaches it.
        _ = PostAsync(new ClientLogRequest
        {
            Level = level,
            Category = category,
            Message = message,
            DeviceUdid = deviceUdid
        });
    }

    private async System.Threading.Tasks.Task PostAsync(ClientLogRequest request)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "/api/web-diagnostics/client-log")
            {
                Content = JsonContent.Create(request)
            };
            // The token is fetched per request, so a token that changes after construction is
            // still picked up. A null or empty token sends the request with no Authorization
            // header.
            var token = _tokenProvider();
            if (!string.IsNullOrEmpty(token))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // The response is disposed without its status code being read, so a rejected entry
            // looks the same to callers as an accepted one.
            using var response = await _http.SendAsync(message).ConfigureAwait(false);
        }
        catch
        {
            // Diagnostics must never block message rendering or scrolling.
        }
    }
}
