/*
 * Tests the window-placement chain and the screenshot-size parser. A pure policy fits saved bounds
 * into work areas. A restorer reads those bounds from a store and checks them against each
 * monitor. The store keeps them inside a shared JSON config file without disturbing other
 * settings. TempConfig gives each test its own directory and removes it on dispose.
 */
using WeltaVio.App.Shell.Placement;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Tests;

public class PlacementTests
{
    /// <summary>
    /// Primary and RightOfPrimary sit side by side, the second starting at x 1920 where the first
    /// ends.
    /// </summary>
    private static readonly WorkArea Primary = new(0, 0, 1920, 1040);
    private static readonly WorkArea RightOfPrimary = new(1920, 0, 2560, 1400);

    [Fact]
    public void The_policy_keeps_visible_bounds_pulls_lost_ones_back_and_refuses_unusable_ones()
    {
        // Runs from x 1500 to 2500, so it crosses from Primary into RightOfPrimary.
        var spanning = new ShellWindowBounds(1500, 100, 1000, 700, false);

        Assert.Equal(spanning, ShellWindowPlacementPolicy.Resolve(spanning, [Primary, RightOfPrimary], 640, 480));
        // A lost window keeps its 800x600 size and is pulled to the nearest edge: x clamps to 1920
        // - 800 = 1120 and y -5000 clamps to 0.
        Assert.Equal(new ShellWindowBounds(1120, 0, 800, 600, true),
            ShellWindowPlacementPolicy.Resolve(new ShellWindowBounds(9000, -5000, 800, 600, true), [Primary], 640, 480));
        // Width 3000 is shrunk to the 1920 work-area width while the x of 100 is kept.
        Assert.Equal(new ShellWindowBounds(100, 100, 1920, 900, false),
            ShellWindowPlacementPolicy.Resolve(new ShellWindowBounds(100, 100, 3000, 900, false), [Primary], 800, 480));
        // A width under the 640 minimum, a NaN coordinate, or a zero-width work area each make
        // Resolve return null.
        Assert.Null(ShellWindowPlacementPolicy.Resolve(spanning with { Width = 300 }, [Primary], 640, 480));
        Assert.Null(ShellWindowPlacementPolicy.Resolve(spanning with { X = double.NaN }, [Primary], 640, 480));
        Assert.Null(ShellWindowPlacementPolicy.Resolve(spanning, [new WorkArea(0, 0, 0, 1040)], 640, 480));
    }

    [Fact]
    public async Task The_restorer_checks_stored_dips_against_each_monitors_physical_work_area()
    {
        using var config = new TempConfig();
        var store = new ShellWindowBoundsStore(config.Path, new AtomicFileWriter());
        var monitors = new FixedMonitors(
            new MonitorWorkArea(new WorkArea(0, 0, 2880, 1560), DipScale.FromDpi(144)),
            new MonitorWorkArea(new WorkArea(2880, 0, 1920, 1040), DipScale.FromDpi(96)));
        // The first monitor is 2880x1560 pixels at 144 dpi, which at scale 1.5 is 1920x1040 in
        // DIPs; the second is 1920x1040 pixels at 96 dpi, starting at pixel x 2880.
        var restorer = new ShellWindowRestorer(store, monitors, 640, 480);

        // With nothing stored yet, the restorer has nothing to restore.
        Assert.Null(await restorer.ResolveAsync());

        await store.WriteAsync(new ShellWindowBounds(0, 0, 2000, 1100, true));
        // 2000x1100 DIPs exceed the first monitor's 2880/1.5 by 1560/1.5 = 1920x1040, so the
        // bounds are clamped to exactly that.
        Assert.Equal(new ShellWindowBounds(0, 0, 1920, 1040, true), await restorer.ResolveAsync());

        await store.WriteAsync(new ShellWindowBounds(3000, 100, 800, 600, false));
        // Each write replaces the stored bounds, and these come back as written.
        Assert.Equal(new ShellWindowBounds(3000, 100, 800, 600, false), await restorer.ResolveAsync());
    }

    [Fact]
    public async Task The_store_keeps_the_other_settings_and_never_overwrites_a_file_it_cannot_read()
    {
        using var config = new TempConfig();
        var store = new ShellWindowBoundsStore(config.Path, new AtomicFileWriter());
        var bounds = new ShellWindowBounds(10.5, 20, 1200, 800, false);

        // This file has a comment, a trailing comma and a WindowBounds object with only X.
        // ReadAsync yields null for it, yet WriteAsync still succeeds and keeps the Port setting.
        File.WriteAllText(config.Path, "{ // user settings\n \"Port\": 5299, \"WindowBounds\": { \"X\": 1 }, }");
        Assert.Null(await store.ReadAsync());
        Assert.True(await store.WriteAsync(bounds));
        Assert.Equal(bounds, await store.ReadAsync());
        Assert.Contains("\"Port\": 5299", File.ReadAllText(config.Path));

        // Unparseable JSON makes WriteAsync return false and leaves the file text exactly as it
        // was.
        File.WriteAllText(config.Path, "{ not json");
        Assert.Null(await store.ReadAsync());
        Assert.False(await store.WriteAsync(bounds));
        Assert.Equal("{ not json", File.ReadAllText(config.Path));
    }

    [Theory]
    [InlineData("1280x720@2", 1280, 720, 2)]
    [InlineData(" 1600X900 ", 1600, 900, 1.5)]
    [InlineData("@9", 1920, 1080, 5)]
    [InlineData("wide@0", 1920, 1080, 1.5)]
    [InlineData("0", 0, 0, 0)]
    [InlineData("", 0, 0, 0)]
    public void Screenshot_mode_size_parses_width_height_and_a_clamped_zoom(string raw, double width, double height, double zoom)
    {
        var size = ScreenshotModeWindowSize.Resolve(raw);

        // A zoom of 0 in a row marks the cases where Resolve must return null.
        Assert.Equal(zoom == 0 ? (ScreenshotModeWindowSize.Size?)null : new(width, height, zoom), size);
    }

    private sealed class FixedMonitors(params MonitorWorkArea[] monitors) : IWorkAreaProvider
    {
        public IReadOnlyList<MonitorWorkArea> GetWorkAreas() => monitors;
    }

    private sealed class TempConfig : IDisposable
    {
        private readonly string _dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "weltavio-shell-" + Guid.NewGuid().ToString("N"));

        internal TempConfig() => Directory.CreateDirectory(_dir);

        internal string Path => System.IO.Path.Combine(_dir, "service.config.json");

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, recursive: true);
        }
    }
}
