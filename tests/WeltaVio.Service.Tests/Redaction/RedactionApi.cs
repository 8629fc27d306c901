/*
 * Test helpers for the redaction HTTP routes and the SignalR events hub of the extracted service
 * fixture. RedactionApi wraps each route call: it posts a JSON body and pulls ids or spans out of
 * the reply, and it reads fixture data straight from the extraction database. HubEvents connects a
 * long-polling client through the test server and queues every event of the chosen names. A test
 * can then wait until a matching event arrives. Both rely on ExtractedServiceFixture for the HTTP
 * client, the host and the database path.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using WeltaVio.Service.Tests.Extraction;

namespace WeltaVio.Service.Tests.Redaction;

/// <summary>The redaction routes of the extracted service, read as JSON; spans as (start, end, source).</summary>
public sealed class RedactionApi(ExtractedServiceFixture service)
{
    /// <summary>The chat of the fixture messages M1–M5 and M10 (Alice).</summary>
    public string AliceChat => Scalar("SELECT ChatId FROM Messages WHERE IosGuid = 'M1'");

    /// <summary>
    /// Runs a single-value query against the fixture database and casts the result to string, so it
    /// only fits queries that return text.
    /// </summary>
    public string Scalar(string sql) => (string)ExtractionRuleTests.Query(service.DatabasePath, sql)!;

    /// <summary>
    /// For calls that are expected to succeed; it returns the JSON body.
    /// </summary>
    public Task<JsonElement> PostAsync(string path, object body) => Browse.Browse.OkAsync(service.Client, "/api/redaction/" + path, body);

    /// <summary>
    /// Returns the status code together with the body, for tests that check refused requests.
    /// </summary>
    public Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(string path, object body)
        => Browse.Browse.PostAsync(service.Client, "/api/redaction/" + path, body);

    /// <summary>
    /// Creates a blank view in Alice's chat and returns the new view's id.
    /// </summary>
    public async Task<string> NewViewAsync(string name)
        => (await PostAsync("views/create-blank", new { ChatId = AliceChat, Name = name })).GetProperty("view").GetProperty("viewId").GetString()!;

    public async Task<string> AddRuleAsync(string viewId, string pattern, bool wholeWord = false, bool caseInsensitive = false)
        => (await PostAsync("rules/add", new { ViewId = viewId, Pattern = pattern, WholeWord = wholeWord, CaseInsensitive = caseInsensitive }))
            .GetProperty("rule").GetProperty("ruleId").GetString()!;

    public async Task<string> AddSpanAsync(string viewId, string messageId, int start, int length)
        => (await PostAsync("marks/add-span", new { ViewId = viewId, MessageId = messageId, Start = start, Length = length }))
            .GetProperty("mark").GetProperty("markId").GetString()!;

    /// <summary>The effective redactions of a view over the given messages.</summary>
    public async Task<JsonElement> ResolveAsync(string viewId, params string[] messageIds)
        => (await PostAsync("resolve", new { ViewId = viewId, MessageIds = messageIds })).GetProperty("redactionsByMessageId");

    /// <summary>
    /// Resolves a single message and returns its spans.
    /// </summary>
    public async Task<(int Start, int End, string Source)[]> SpansAsync(string viewId, string messageId)
        => Spans((await ResolveAsync(viewId, messageId)).GetProperty(messageId));

    /// <summary>
    /// Reads start, end and source from each element of spans, in the order the service sent them.
    /// </summary>
    public static (int Start, int End, string Source)[] Spans(JsonElement set)
        => set.GetProperty("spans").EnumerateArray()
            .Select(s => (s.GetProperty("start").GetInt32(), s.GetProperty("end").GetInt32(), s.GetProperty("source").GetString()!)).ToArray();
}

/// <summary>A SignalR client on /hubs/events in the device's group, keeping every redaction event it receives.</summary>
public sealed class HubEvents : IAsyncDisposable
{
    /// <summary>
    /// Only events with these names get handlers; any other event the hub sends is not kept.
    /// </summary>
    private static readonly string[] Names =
        { "RedactionViewCreated", "RedactionViewUpdated", "RedactionViewDeleted", "AutoRedactListChanged", "AutoRedactMatchesChanged" };

    private readonly HubConnection _hub;
    /// <summary>
    /// Handlers run on the connection's threads while tests read the queue, hence a concurrent
    /// queue.
    /// </summary>
    private readonly ConcurrentQueue<(string Name, JsonElement Event)> _received = new();

    private HubEvents(HubConnection hub) => _hub = hub;

    public static async Task<HubEvents> JoinAsync(ExtractedServiceFixture service)
    {
        // Joins the fixture device's group so that events for that device reach this client.
        var events = await ConnectAsync(service.Host, ServiceHostFactory.TestToken, Names);
        await events.JoinDeviceGroupAsync(service.Udid);
        return events;
    }

    /// <summary>A client on any host with that token, keeping the events of those names; it joins no group.</summary>
    public static async Task<HubEvents> ConnectAsync(ServiceHostFactory host, string token, params string[] names)
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Server.BaseAddress, "/hubs/events"), o =>
            {
                // Long polling through the test server's in-memory handler, so no real network
                // socket is opened.
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                o.AccessTokenProvider = () => Task.FromResult<string?>(token);
            })
            .Build();
        var events = new HubEvents(hub);
        foreach (var name in names)
            hub.On<JsonElement>(name, e => events._received.Enqueue((name, e)));
        await hub.StartAsync();
        return events;
    }

    public Task JoinDeviceGroupAsync(string udid) => _hub.InvokeAsync("JoinDeviceGroupAsync", udid);

    public IEnumerable<(string Name, JsonElement Event)> Received => _received;

    /// <summary>Waits (up to 10 s) for an event of that name for which <paramref name="match"/> holds.</summary>
    public async Task<JsonElement> WaitAsync(string name, Func<JsonElement, bool> match)
    {
        // Scans the whole queue again every 50 ms until the deadline. Nothing is ever removed, so
        // an event received earlier, even before this call, still satisfies a later wait.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            foreach (var (n, e) in _received)
                if (n == name && match(e))
                    return e;
        }

        // The message lists the names received so far, to show what arrived instead.
        throw new TimeoutException($"No {name} event; received: {string.Join(", ", _received.Select(r => r.Name))}");
    }

    /// <summary>
    /// True only when the property exists and its string value equals value.
    /// </summary>
    public static bool Has(JsonElement e, string property, string value)
        => e.TryGetProperty(property, out var p) && p.GetString() == value;

    public ValueTask DisposeAsync() => _hub.DisposeAsync();
}
