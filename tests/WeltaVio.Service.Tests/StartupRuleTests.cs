/*
 * Checks three start-up rules in a temporary folder made for each test. The first is which port is
 * chosen from two optional values and a per-user default. The second is that the auth token file
 * is replaced whole and, on Unix, is readable and writable only by its owner. The third is that
 * archiving moves the live log into an archive and prunes archives by their last-write time rather
 * than by name.
 */
using Shared.Environment;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.Tests;

/// <summary>The rules the service start rests on: which port it binds, the token file, and log archiving.</summary>
public sealed class StartupRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("weltavio-startup-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Port_EnvironmentWins_ThenConfiguration_ThenThePerUserDefault()
    {
        // The first argument wins when both are set, and the second when only it is; with neither,
        // the result is the per-user port for "service", which lies between 20000 and 29999.
        Assert.Equal(5301, PortHelper.GetConfiguredPort(5301, 5299));
        Assert.Equal(5299, PortHelper.GetConfiguredPort(null, 5299));
        var fallback = PortHelper.GetConfiguredPort(null, null);
        Assert.Equal(EnvironmentalTruth.PortFor("service"), fallback);
        Assert.InRange(fallback, 20000, 29999);
    }

    [Fact]
    public void TokenFile_IsReplacedWholeAndReadableByItsOwnerOnly()
    {
        var path = Path.Combine(_dir, "data", ".service-token");
        var first = AuthTokenManager.GenerateToken();
        var second = AuthTokenManager.GenerateToken();
        Assert.NotEqual(first, second);
        // 43 characters of the URL-safe base64 alphabet is the unpadded length for 32 bytes: 256
        // bits divided by 6 rounds up to 43.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", first);

        AuthTokenManager.WriteTokenToFile(first, path);
        AuthTokenManager.WriteTokenToFile(second, path);

        Assert.Equal(second, File.ReadAllText(path));
        // No .tmp file may be left next to the token after the second write.
        Assert.False(File.Exists(path + ".tmp"));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }

    [Fact]
    public void LogArchive_KeepsThePreviousSessionAndOnlyTheNewestArchives()
    {
        // Twelve old archives whose write times rise by one day per index but whose names sort
        // differently: index 10 is named "..._000001" and sorts between index 0 and index 1.
        for (var i = 0; i < 12; i++)
        {
            var old = Path.Combine(_dir, $"service_2020010{i % 10}_00000{i / 10}.log");
            File.WriteAllText(old, "old");
            File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, 1).AddDays(i));
        }

        var live = Path.Combine(_dir, "service.log");
        File.WriteAllText(live, "last session");
        File.WriteAllText(Path.Combine(_dir, "app.log"), "web app");

        LogFileArchiver.ArchiveAndPrune(_dir, "service.log", 10);

        Assert.False(File.Exists(live));
        var archives = Directory.GetFiles(_dir, "service_*.log");
        Assert.Equal(10, archives.Length);
        Assert.Contains(archives, a => File.ReadAllText(a) == "last session");
        Assert.True(File.Exists(Path.Combine(_dir, "app.log")));
        // With 13 archives and a limit of 10, the three oldest by write time (indexes 0 to 2) are
        // removed; pruning by name would remove index 10 instead of index 2, which would fail this
        // check.
        Assert.All(archives, a => Assert.True(File.GetLastWriteTimeUtc(a) >= new DateTime(2020, 1, 4)));
    }
}
