/*
 * Creates device folders under one temporary root and exposes that root through the
 * WeltaVio_STANDIN_DEVICES environment variable. Each device is a folder named by its UDID,
 * holding device.json and any given files under "files". Services joins the device-state services
 * over a record file of its own for each call, and validates the container on build.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.HostInterop.DeviceState;

namespace WeltaVio.Devices.Tests;

/// <summary>Stand-in devices made by the tests, in one folder named by the stand-in's setting, and
/// the device-state services joined as the service joins them.</summary>
internal static class StandIn
{
    /// <summary>
    /// Created once per process and shared by every test, so devices from different tests sit side
    /// by side.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("weltavio-devices-").FullName;

    /// <summary>
    /// The static constructor runs before Root or any method is first used, so the variable is set
    /// process-wide before any services are built.
    /// </summary>
    static StandIn() => Environment.SetEnvironmentVariable("WeltaVio_STANDIN_DEVICES", Root);

    public static string NewDevice(bool paired, bool passcode = false, params (string Path, string Text)[] files)
    {
        // "00008110-" followed by 16 uppercase hex digits from a fresh GUID, giving the hyphenated
        // form the tests expect.
        var udid = "00008110-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
        var dir = Directory.CreateDirectory(Path.Combine(Root, udid)).FullName;
        foreach (var (path, text) in files)
        {
            // Paths may be nested, so parent folders are created first.
            var target = Path.Combine(dir, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, text);
        }
        File.WriteAllText(Path.Combine(dir, "device.json"), new JsonObject
        {
            ["Paired"] = paired,
            ["PasscodeRequired"] = passcode,
            ["Lockdown"] = new JsonObject { ["DeviceName"] = "Test iPhone", ["ProductType"] = "iPhone14,2", ["ProductVersion"] = "17.5" },
        }.ToJsonString());
        return udid;
    }

    /// <summary>
    /// Reads the file fresh on each call, so tests see changes the jobs have written.
    /// </summary>
    public static JsonObject Description(string udid) =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(Root, udid, "device.json")))!;

    /// <summary>AddDeviceState over a record store in a fresh folder.</summary>
    public static ServiceProvider Services()
    {
        var services = new ServiceCollection().AddLogging();
        // A new TempRecordStore for each provider, so tests never share device records.
        services.AddSingleton<IDeviceRecordStorePathProvider>(new TempRecordStore());
        services.AddDeviceState();
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    private sealed class TempRecordStore : IDeviceRecordStorePathProvider
    {
        private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory("weltavio-records-").FullName, "device-records.json");
        public string GetRecordStorePath() => _path;
    }
}
