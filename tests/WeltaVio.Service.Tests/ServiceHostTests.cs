/*
 * Starts the real service host in process for integration tests. Before the host is built,
 * LOCALAPPDATA and WeltaVio_STORAGE_ROOT are pointed at a temporary folder for each factory, and
 * the host's licence-refresh URLs are aimed at a locally started licence server. One factory is
 * shared by every class in the collection. Those classes run one at a time because the factory and
 * some tests write process-wide environment variables that the host reads. Restarted builds a
 * second factory over the same root so stored data carries over, and only the first factory
 * deletes that root when it is disposed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Hosting;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Tests;

/// <summary>
/// The real service host (Program.Main, its own DI) in environment Test, with configuration and every
/// storage root under a temporary folder; the container validates every registration when it is built.
/// </summary>
public sealed class ServiceHostFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Bearer token the tests send; they expect the host in environment Test to accept it and to
    /// refuse any other value.
    /// </summary>
    public const string TestToken = "test-token-for-integration-tests";

    /// <summary>
    /// A fresh temporary folder is made for every factory, including a restarted one, whose
    /// constructor then deletes it and takes over the earlier root.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("weltavio-host-").FullName;

    /// <summary>The licence-server stand-in (stubs/LicenseServer, always refusing) the host's LicenseRefresh settings name.</summary>
    public WebApplication LicenseServer { get; } = WeltaVio.StandIns.LicenseServer.Create();

    /// <summary>
    /// The environment variables are process-wide and must be in place before WebApplicationFactory
    /// builds the host on first use. The licence server is started synchronously here so that its
    /// Urls are known when ConfigureWebHost runs.
    /// </summary>
    public ServiceHostFactory()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", Path.Combine(Root, "storage"));
        LicenseServer.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// True only for a factory made by Restarted, so that DisposeAsync leaves the storage shared
    /// with the earlier factory in place.
    /// </summary>
    private readonly bool _restart;

    /// <summary>The service started again over this host's storage (a restart); the storage stays when that host is disposed.</summary>
    public ServiceHostFactory Restarted() => new(this);

    /// <summary>
    /// Chaining to this() first runs the property initialisers and the public constructor, which
    /// creates a throwaway folder and a second licence server. The folder is then removed, Root is
    /// taken from the earlier factory, and the variables are set again to that root.
    /// </summary>
    private ServiceHostFactory(ServiceHostFactory earlier) : this()
    {
        // The folder was only just created and is still empty, so a non-recursive delete is
        // enough.
        Directory.Delete(Root);
        Root = earlier.Root;
        _restart = true;
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", Path.Combine(Root, "storage"));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Test");
        // Urls holds the addresses the started licence server listens on; the first one is joined
        // with each endpoint path.
        var licenseServer = LicenseServer.Urls.First();
        builder.UseSetting("LicenseRefresh:RedeemEndpointUrl", licenseServer + WeltaVio.StandIns.LicenseServer.RedeemPath);
        builder.UseSetting("LicenseRefresh:LicenseEndpointUrl", licenseServer + WeltaVio.StandIns.LicenseServer.LatestPath);
        // ValidateOnBuild makes container construction fail if any registration cannot be built.
        // ValidateScopes makes resolving a scoped service from the root provider throw. Both
        // surface wiring faults when the host starts instead of on some later request.
        builder.UseDefaultServiceProvider(options =>
        {
            options.ValidateOnBuild = true;
            options.ValidateScopes = true;
        });
    }

    /// <summary>
    /// With a null token the client carries no Authorization header at all, which the refusal tests
    /// rely on.
    /// </summary>
    public HttpClient CreateClient(string? token)
    {
        var client = CreateClient();
        if (token is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// The host is disposed before the licence server and the folder, so the host no longer holds
    /// files under Root when the folder is deleted. An IOException from a file still in use is
    /// swallowed.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await LicenseServer.DisposeAsync();
        if (!_restart)
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// DisableParallelization stops this collection from running alongside any other collection, since
/// its tests change process environment variables.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServiceHostCollection : ICollectionFixture<ServiceHostFactory>
{
    /// <summary>Tests that start the host or change the process environment it reads run one at a time.</summary>
    public const string Name = "service host";
}

[Collection(ServiceHostCollection.Name)]
public sealed class ServiceHostTests(ServiceHostFactory host)
{
    [Fact]
    public async Task Host_StartsWithItsOwnServices_AndAnswersHealthPingAndStatusWithTheToken()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);

        var health = await client.GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal("Healthy", await health.Content.ReadAsStringAsync());

        // Both endpoints are posted an empty JSON object and answer with a success flag; the path
        // is the assertion message, so a failure names the endpoint.
        foreach (var path in new[] { "/api/ping", "/api/status" })
        {
            var response = await client.PostAsJsonAsync(path, new { });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            Assert.True(body.RootElement.GetProperty("success").GetBoolean(), path);
        }
    }

    [Fact]
    public async Task Requests_WithoutTheToken_OrWithAnotherToken_AreRefused()
    {
        using var anonymous = host.CreateClient(token: null);
        // Even the health endpoint requires the token, so an anonymous probe gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/status", new { })).StatusCode);

        using var wrong = host.CreateClient("not-the-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/health")).StatusCode);
    }

}

[Collection(ServiceHostCollection.Name)]
public sealed class ConfigurationRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each fact, so each test gets its own folder, which
    /// Dispose removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weltavio-config-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void MissingOrBrokenFile_GivesTheStartupDefaults_WithStorageUnderTheRoot()
    {
        // The content is truncated JSON, so the loader has to treat a parse failure the same as a
        // missing file.
        var broken = Path.Combine(_dir, "broken.json");
        File.WriteAllText(broken, "{ \"Port\": ");
        foreach (var path in new[] { Path.Combine(_dir, "absent.json"), broken })
        {
            var config = Program.LoadConfigurationFromPath(path);
            Assert.True(config.EnableAutoBackup);
            Assert.Equal(TimeSpan.FromSeconds(5), config.AutoBackupDelay);
            Assert.Null(config.Port);
            Assert.False(string.IsNullOrWhiteSpace(config.Storage.Backups));
            // The databases folder is expected to sit under the default storage root.
            Assert.StartsWith(config.Storage.Default!, config.Storage.Databases!);
        }
    }

    [Fact]
    public void File_IsLoaded_WithStringEnumsAndComments_AndItsStorageDerivedFromItsRoot()
    {
        var root = Path.Combine(_dir, "root");
        var path = Path.Combine(_dir, "service.config.json");
        // With $$, single braces stay literal JSON and {{...}} interpolates. The root is
        // serialised so that path backslashes become valid JSON escapes. The text also carries a
        // line comment and a trailing comma, which the loader must accept.
        File.WriteAllText(path, $$"""
            // this machine
            { "Port": 5299, "MinimumLogLevel": "Warning", "Updates": { "Enabled": false },
              "Storage": { "Default": {{JsonSerializer.Serialize(root)}} }, }
            """);

        var config = Program.LoadConfigurationFromPath(path);

        Assert.Equal(5299, config.Port);
        Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Warning, config.MinimumLogLevel);
        Assert.False(config.Updates.Enabled);
        // Only Default is given, so the backups folder is derived as root joined with Backups.
        Assert.Equal(Path.Combine(root, "Backups"), config.Storage.Backups);
    }

    [Fact]
    public void Port_AnUnparsableEnvironmentValueIsIgnored()
    {
        // "abc" is not an integer, so the configured port 5299 is expected to stand. The variable
        // is cleared in finally because hosts in other tests read it.
        var config = new ServiceConfiguration { Port = 5299 };
        try
        {
            Environment.SetEnvironmentVariable("WeltaVio_PORT", "abc");
            Assert.Equal(5299, Program.ResolveConfiguredPort(config));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WeltaVio_PORT", null);
        }
    }
}
