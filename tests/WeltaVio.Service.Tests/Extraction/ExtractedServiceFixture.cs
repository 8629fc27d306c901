using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Core.Models;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Extraction;

/// <summary>
/// One real service host whose storage holds the fixture backup (BackupFixture) and the device's registration for the
/// caller's identity, on which POST /api/extract has run to the end and the device is back in Idle. Test classes share
/// it through <see cref="ExtractedServiceCollection"/>; no other host may be started inside that collection (the host
/// reads its storage roots from the process environment).
/// <code>
/// [Collection(ExtractedServiceCollection.Name)]
/// public sealed class BrowseTests(ExtractedServiceFixture service) { ... service.Client.PostAsJsonAsync("/api/chats", ...) ... }
/// </code>
/// </summary>
public sealed class ExtractedServiceFixture : IAsyncLifetime
{
    /// <summary>The real host (Program.Main in environment Test, storage under its own temporary root).</summary>
    public ServiceHostFactory Host { get; } = new();

    public string Udid => BackupFixture.Udid;
    public string BackupFolder { get; private set; } = null!;
    public string DatabasesRoot { get; private set; } = null!;
    public string DatabasePath { get; private set; } = null!;
    public string ReportsPath { get; private set; } = null!;
    public string AttachmentsPath { get; private set; } = null!;

    /// <summary>The full token and <c>X-Device-Udid</c> of the extracted device.</summary>
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var paths = Host.Services.GetRequiredService<IDevicePathResolver>();
        DatabasesRoot = paths.GetDatabaseRootPath();
        BackupFolder = BackupFixture.WriteBackupFolder(paths.GetBackupRootPath(), Udid);
        BackupFixture.RegisterDevice(DatabasesRoot, BackupFolder, Environment.UserName, Udid);
        DatabasePath = paths.GetDatabasePath(Udid);
        ReportsPath = paths.GetReportsPath(Udid);
        AttachmentsPath = paths.GetAttachmentsPath(Udid);

        Client = Host.CreateClient(ServiceHostFactory.TestToken);
        Client.DefaultRequestHeaders.Add("X-Device-Udid", Udid);
        await ExtractAsync();
    }

    /// <summary>
    /// Runs POST /api/extract and waits until the device is back in Idle with a newly written extraction report;
    /// returns the body of the POST.
    /// </summary>
    public async Task<JsonElement> ExtractAsync()
    {
        var started = DateTime.UtcNow.AddSeconds(-1);
        var response = await Client.PostAsJsonAsync("/api/extract", new { DeviceUdid = Udid });
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        if (!body.GetProperty("success").GetBoolean())
            throw new InvalidOperationException("POST /api/extract refused: " + body);

        var states = Host.Services.GetRequiredService<IDeviceStateManager>();
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            var state = (await states.GetDeviceStatus(Device.FromUdid(Udid))).State;
            if (state == DeviceState.Error)
                throw new InvalidOperationException("The extraction ended in Error (see the host's log).");
            var reported = Directory.Exists(ReportsPath)
                && Directory.GetFiles(ReportsPath, "extraction-*.json").Any(f => File.GetLastWriteTimeUtc(f) >= started);
            if (reported && state == DeviceState.Idle)
                return body;
        }

        throw new TimeoutException("The extraction did not return to Idle with a new report within 60 s.");
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        await Host.DisposeAsync();
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ExtractedServiceCollection : ICollectionFixture<ExtractedServiceFixture>
{
    /// <summary>Test classes that read (or add to) the one extracted service host.</summary>
    public const string Name = "extracted service";
}
