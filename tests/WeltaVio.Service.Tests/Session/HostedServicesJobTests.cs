/*
 * Runs the built service as a separate dotnet process with its storage and LOCALAPPDATA under a
 * temporary folder. Before launch it seeds a config file, a backup folder with an Info.plist, a
 * device registration and a message database whose chat has no last-message date. The test waits
 * for the "Listening on" line on standard output, polls the database until the service fills that
 * date, then sends SIGINT. Afterwards it asserts a zero exit code, no error or fatal entries in
 * service.log, the expected start-up lines, and the device name copied from the plist into the
 * registry.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Data;
using WeltaVio.TestSupport;
using static WeltaVio.Service.Tests.Extraction.ExtractionRuleTests;

namespace WeltaVio.Service.Tests.Session;

/// <summary>
/// The service as a process of its own (the build beside the tests), started and stopped as run-service.sh does, with a
/// registered device whose backup and message database give the start-up repairs work to do.
/// </summary>
public sealed class HostedServicesJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("weltavio-process-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep database files open; clearing the pools releases them so
        // the recursive delete can succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Service_StartsAndStopsEveryHostedService_WithoutAnErrorInItsLog()
    {
        // Returning early means the fact passes on Windows without running anything.
        if (OperatingSystem.IsWindows())
            return; // stopped here with SIGINT, as Ctrl-C stops run-service.sh

        var storage = Path.Combine(_root, "storage");
        var local = Path.Combine(_root, "local");
        Directory.CreateDirectory(Path.Combine(local, "WeltaVio"));
        // The service reads this file from LOCALAPPDATA; it sets Debug logging and turns updates
        // off.
        File.WriteAllText(Path.Combine(local, "WeltaVio", "service.config.json"), """{ "MinimumLogLevel": "Debug", "Updates": { "Enabled": false } }""");
        var backup = BackupFixture.WriteBackupFolder(Path.Combine(storage, "Backups"));
        File.WriteAllText(Path.Combine(backup, "Info.plist"), """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict><key>Device Name</key><string>Ann's iPhone</string>
            <key>Product Type</key><string>iPhone14,2</string><key>Product Version</key><string>17.4</string></dict></plist>
            """);
        // The registration is made under the current user name. The final assert expects the
        // registry's DeviceName to come from the Info.plist written above.
        BackupFixture.RegisterDevice(Path.Combine(storage, "Databases"), backup, Environment.UserName);
        var database = Path.Combine(storage, "Databases", BackupFixture.Udid, "weltavio.db");
        Directory.CreateDirectory(Path.GetDirectoryName(database)!);
        // The chat insert leaves LastMessageDate unset, so the polling loop below can only end
        // once the service derives it from the one message.
        Execute(database, MessageDatabaseConstants.CreateSchemaSQL + """
            INSERT INTO Chats (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt) VALUES ('c', 'Ann', 0, 1, '2026-01-01', '2026-01-01');
            INSERT INTO Messages (MessageId, ChatId, Content, MessageDate, IsSent, IsDeleted, CreatedAt, UpdatedAt, MessageType)
            VALUES ('m', 'c', 'see you', '2026-01-02 10:00:00', 0, 0, '2026-01-02', '2026-01-02', 0);
            """);

        // A local licence server gives the refresh timer an endpoint; only the redeem URL is
        // passed to the process.
        await using var licenseServer = WeltaVio.StandIns.LicenseServer.Create();
        await licenseServer.StartAsync();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WeltaVio.Service.dll"))
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["LOCALAPPDATA"] = local;
        start.Environment["WeltaVio_STORAGE_ROOT"] = storage;
        start.Environment["WeltaVio_PORT"] = FreePort().ToString();
        // In ASP.NET Core environment configuration a double underscore maps to the colon in
        // LicenseRefresh:RedeemEndpointUrl.
        start.Environment["LicenseRefresh__RedeemEndpointUrl"] = licenseServer.Urls.First() + WeltaVio.StandIns.LicenseServer.RedeemPath;
        // The process runs as Production rather than in the Test environment used by the
        // in-process host.
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
        // Removed so that a value inherited from the test process cannot reach the service.
        start.Environment.Remove("WeltaVio_STANDIN_DEVICES");

        using var service = Process.Start(start)!;
        var listening = new TaskCompletionSource();
        // TrySetResult is used because the matching line could arrive more than once, and a second
        // SetResult would throw.
        service.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Listening on http://127.0.0.1:") == true) listening.TrySetResult(); };
        // Standard error is read and discarded so its pipe cannot fill up and stall the child
        // process.
        service.ErrorDataReceived += (_, _) => { };
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        try
        {
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(90));
            // Polls every 200 ms for up to 30 seconds and keeps looping while Query yields null
            // for the chat's LastMessageDate.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); Query(database, "SELECT LastMessageDate FROM Chats") is null; await Task.Delay(200))
                Assert.True(DateTime.UtcNow < deadline, "the last-message repair did not run");

            // kill -INT sends SIGINT, the same signal Ctrl-C sends.
            Process.Start("kill", ["-INT", service.Id.ToString()])!.WaitForExit();
            await service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Reached with the process still running when a wait above timed out or threw; the
            // whole process tree is killed.
            if (!service.HasExited)
                service.Kill(entireProcessTree: true);
        }

        // A zero exit code after SIGINT means the host shut down in an orderly way.
        Assert.Equal(0, service.ExitCode);
        // Single fails the test if the search finds no service.log or more than one.
        var log = File.ReadAllText(Directory.GetFiles(storage, "service.log", SearchOption.AllDirectories).Single());
        // The log marks levels in brackets; no error or fatal entry may appear.
        Assert.DoesNotMatch(@"\[(ERR|FTL)\]", log);
        Assert.DoesNotContain("failed; continuing startup", log);
        Assert.DoesNotContain("skipped for", log);
        Assert.Contains("[LicenseRefreshTimer] No persisted license file — skipping refresh (waiting on activation)", log);
        Assert.Contains("Device identity backfill: restored names for 1 device(s)", log);
        Assert.Contains("#2548 chat last-message repair: restored LastMessageDate for 1 chat(s)", log);
        Assert.Contains("[DiskSpaceMonitor] Starting always-on disk-space monitor", log);
        Assert.Contains("WeltaVio Service stopped cleanly", log);
        Assert.Equal("Ann's iPhone", Query(Path.Combine(storage, "Databases", "device-registry.db"), "SELECT DeviceName FROM DeviceRegistrations"));
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port, which is released when
        // the listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The whole multi-statement script runs as one command on a fresh connection.
    /// </summary>
    private static void Execute(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
