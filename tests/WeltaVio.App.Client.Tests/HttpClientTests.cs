using System.Net;
using System.Text.Json;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.IPC.Messages.Requests.Redaction;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.App.Client.Tests;

/// <summary>The session, retry ladder and the device/settings clients against a service answering as the real one does.</summary>
public sealed class HttpClientTests
{
    private static (HttpClient Http, InMemoryTokenStore Tokens) Connect(ServiceStub stub, string? token = "token-1")
    {
        var http = new HttpClient(stub) { BaseAddress = ClientServices.BaseAddress };
        var tokens = new InMemoryTokenStore(http);
        tokens.Initialize(token);
        return (http, tokens);
    }

    private static HttpResponseMessage Session(string token) => ServiceStub.Json(new { token, scheme = "Bearer" });

    [Fact]
    public async Task An_unauthorized_call_renews_the_session_and_retries_up_to_the_ladder_limit()
    {
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized, HttpStatusCode.OK]);
        var seenTokens = new List<string?>();
        var issued = 0;
        var stub = new ServiceStub()
            .Answer("/api/session", _ => Session($"renewed-{++issued}"))
            .Answer("/api/ping", request =>
            {
                seenTokens.Add(request.Headers.Authorization?.Parameter);
                return new HttpResponseMessage(answers.Count > 0 ? answers.Dequeue() : HttpStatusCode.Unauthorized);
            });
        var (http, tokens) = Connect(stub);
        var delays = 0;
        var ladder = new UnauthorizedRetryLadder(http, tokens, (_, _) => { delays++; return Task.CompletedTask; });
        HttpRequestMessage Ping()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/ping");
            request.Headers.Authorization = new("Bearer", tokens.CurrentToken);
            return request;
        }

        using (var ok = await ladder.SendAsync(Ping, CancellationToken.None))
        {
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        }

        Assert.Equal(["token-1", "renewed-1", "renewed-2"], seenTokens);
        Assert.Equal(2, delays);

        // A service that keeps refusing gets the first try and four retries, then the 401 is returned.
        seenTokens.Clear();
        using var refused = await ladder.SendAsync(Ping, CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(1 + UnauthorizedRetryLadder.MaxUnauthorizedRetries, seenTokens.Count);
    }

    [Fact]
    public async Task Concurrent_renewals_share_one_session_request_and_a_refused_renewal_keeps_the_token()
    {
        var release = new TaskCompletionSource();
        var posts = 0;
        var stub = new ServiceStub().AnswerLater("/api/session", async _ =>
        {
            Interlocked.Increment(ref posts);
            await release.Task;
            return Session("shared");
        });
        var (_, tokens) = Connect(stub);

        var first = Task.Run(() => tokens.ReauthenticateAsync(CancellationToken.None));
        var second = Task.Run(() => tokens.ReauthenticateAsync(CancellationToken.None));
        await Task.Delay(200);
        release.SetResult();

        Assert.Equal(["shared", "shared"], await Task.WhenAll(first, second));
        Assert.Equal(1, posts);

        stub.Answer("/api/session", new { scheme = "Bearer" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => tokens.ReauthenticateAsync(CancellationToken.None));
        Assert.Equal("shared", tokens.CurrentToken);
    }

    [Fact]
    public async Task Device_commands_report_the_services_refusal_and_a_declined_pairing()
    {
        var stub = new ServiceStub()
            .Answer("/api/trust-device", new TrustDeviceResponse { Success = true, DeviceUdid = "U1", Outcome = TrustOutcome.UserDenied, Message = "Trust was declined on the iPhone." })
            .Answer("/api/backup/start", new StartBackupResponse { Success = false, ErrorCode = "DEVICE_BUSY", ErrorMessage = "A backup is already running." }, HttpStatusCode.Conflict)
            .Answer("/api/devices", new { Success = false, ErrorCode = "INTERNAL", ErrorMessage = "Device detector failed." }, HttpStatusCode.InternalServerError);
        var (http, tokens) = Connect(stub);
        var active = new ActiveDeviceProvider();
        var client = new HttpDeviceClient(new WebRpcTransport(http, tokens, active), new DeviceRpcTransport(http, tokens, active));

        Assert.Equal(new DeviceCommandResult(false, "Trust was declined on the iPhone."), await client.TrustDeviceAsync(new TrustDeviceRequest { DeviceUdid = "U1" }));
        Assert.Equal(new DeviceCommandResult(false, "A backup is already running."), await client.StartBackupAsync(new StartBackupRequest { DeviceUdid = "U1" }));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.ListDevicesAsync());
        Assert.Equal("Device detector failed.", error.Message);
    }

    [Fact]
    public async Task A_storage_root_change_resends_the_other_settings_and_keeps_the_not_empty_refusal()
    {
        UpdateServiceSettingsRequest? sent = null;
        var stub = new ServiceStub()
            .Answer("/api/settings/get", new GetServiceSettingsResponse { Success = true, NetworkBackupEnabled = true, WebSessionThemePreference = "Dark", ShowTapbacksToggle = false })
            .Answer("/api/settings/update", request =>
            {
                sent = JsonSerializer.Deserialize<UpdateServiceSettingsRequest>(request.Content!.ReadAsStream(), JsonSerializerOptions.Web);
                return sent!.StorageRoot is null || sent.ConfirmNonEmptyStorageRoot
                    ? ServiceStub.Json(new UpdateServiceSettingsResponse { Success = true })
                    : ServiceStub.Json(new UpdateServiceSettingsResponse { Success = false, ErrorCode = "STORAGE_ROOT_NOT_EMPTY", ErrorMessage = "That folder already contains files." }, HttpStatusCode.Conflict);
            });
        var (http, tokens) = Connect(stub);
        var client = new HttpSettingsClient(new WebRpcTransport(http, tokens, new ActiveDeviceProvider()), new SettingsRpcTransport(http, tokens));

        var refused = await client.SetStorageRootAsync("/srv/weltavio");
        Assert.Equal(("STORAGE_ROOT_NOT_EMPTY", "That folder already contains files."), (refused.ErrorCode, refused.ErrorMessage));
        Assert.Equal(("/srv/weltavio", true, "Dark", false), (sent!.StorageRoot, sent.NetworkBackupEnabled, sent.WebSessionThemePreference, sent.ShowTapbacksToggle));

        Assert.True((await client.SetStorageRootAsync("/srv/weltavio", confirmNonEmpty: true)).Success);

        // An ordinary settings save never touches the root.
        Assert.True((await client.UpdateSettingsAsync((await client.GetSettingsAsync())!)).Success);
        Assert.Null(sent.StorageRoot);
    }

    [Fact]
    public async Task Auto_redact_add_and_remove_name_the_active_device_the_service_requires()
    {
        // As the service: both routes run under its device filter, which refuses a call naming no device.
        var accepted = new List<string>();
        HttpResponseMessage ForDevice(HttpRequestMessage request, object body)
        {
            if (!request.Headers.TryGetValues("X-Device-Udid", out var udid) || udid.Single() != "U1")
                return ServiceStub.Json(new { error = "Device UDID is required (set X-Device-Udid header)" }, HttpStatusCode.BadRequest);
            accepted.Add(request.RequestUri!.AbsolutePath);
            return ServiceStub.Json(body);
        }
        var stub = new ServiceStub()
            .Answer("/api/redaction/auto-redacts/add", request => ForDevice(request, new AutoRedactStringResponse { Success = true, AutoRedact = new("S1", "Drawing", true, true, DateTime.UtcNow) }))
            .Answer("/api/redaction/auto-redacts/remove", request => ForDevice(request, new EmptyRedactionResponse { Success = true }));
        var (http, tokens) = Connect(stub);
        var active = new ActiveDeviceProvider();
        active.SetActiveDevice("U1");
        var client = new HttpRedactionClient(new RedactionRpcTransport(http, tokens, active));

        Assert.Equal("S1", (await client.AddAutoRedactAsync("Drawing", wholeWord: true, caseInsensitive: true))?.StringId);
        await client.RemoveAutoRedactAsync("S1");
        Assert.Equal(["/api/redaction/auto-redacts/add", "/api/redaction/auto-redacts/remove"], accepted);
    }
}
