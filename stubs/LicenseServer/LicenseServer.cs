// Stand-in for the licence server, which cannot be had here. A loopback ASP.NET Core app that answers the two
// endpoints the service calls (the LicenseRefresh settings point at them): POST /v1/license/redeem {"token"}
// and GET /license/latest?customer_id=. It ALWAYS refuses and never issues a licence: a request without its
// token or customer id gets 400, any other 403. Run as `dotnet LicenseServer.dll [url-file]`: it listens on
// a free port of 127.0.0.1, writes its base address to url-file (and stdout), and stops when its standard
// input closes or on Ctrl-C.
using System.Text.Json;

namespace WeltaVio.StandIns;

public static class LicenseServer
{
    public const string RedeemPath = "/v1/license/redeem";
    public const string LatestPath = "/license/latest";

    /// <summary>The stand-in, not yet started, bound to <paramref name="url"/> (port 0: a free port).</summary>
    public static WebApplication Create(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost(RedeemPath, async (HttpRequest request) =>
        {
            string? token = null;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                if (body.RootElement.ValueKind == JsonValueKind.Object
                    && body.RootElement.TryGetProperty("token", out var value) && value.ValueKind == JsonValueKind.String)
                    token = value.GetString();
            }
            catch (JsonException)
            {
            }

            return string.IsNullOrWhiteSpace(token)
                ? Refuse(StatusCodes.Status400BadRequest, "missing_token", "The request names no activation token.")
                : Refuse(StatusCodes.Status403Forbidden, "activation_refused", "This activation token cannot be redeemed.");
        });
        app.MapGet(LatestPath, (string? customer_id) => string.IsNullOrWhiteSpace(customer_id)
            ? Refuse(StatusCodes.Status400BadRequest, "missing_customer_id", "The request names no customer.")
            : Refuse(StatusCodes.Status403Forbidden, "no_license", "No licence is issued for this customer."));
        return app;
    }

    private static IResult Refuse(int status, string error, string message) =>
        Results.Json(new { error, message }, statusCode: status);

    public static async Task Main(string[] args)
    {
        await using var app = Create();
        await app.StartAsync();
        var address = app.Urls.First();
        Console.WriteLine(address);
        if (args.Length > 0)
            await File.WriteAllTextAsync(args[0], address);

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var stdinClosed = Task.Run(() => { while (Console.In.ReadLine() is not null) { } });
        await Task.WhenAny(stdinClosed, Task.Delay(Timeout.Infinite, stop.Token).ContinueWith(_ => { }));
        await app.StopAsync();
    }
}
