namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The WeltaVio-namespaced environment variables the bootstrap resolves at the IPC
/// edge (connection info, environment mode, browser launch).
/// </summary>
public static class WeltaVioEnvNames
{
    /// <summary>Loopback port override (IPC edge discovery); names the env var, never a literal port.</summary>
    public const string Port = "WeltaVio_PORT";

    /// <summary>Environment mode selector.</summary>
    public const string Environment = "WELTAVIO_ENV";

    /// <summary>Optional pinned Chromium executable path.</summary>
    public const string ChromiumPath = "WELTAVIO_CHROMIUM_PATH";

    /// <summary>Explicit live dev-host origin.</summary>
    public const string LiveOrigin = "WELTAVIO_LIVE_ORIGIN";

    /// <summary>Scripted device UDIDs the demo harness is allowed to adopt (comma-separated).</summary>
    public const string DemoOnlyDevices = "WELTAVIO_DEMO_ONLY_DEVICES";

    /// <summary>Demo screenshot capture size <c>WIDTHxHEIGHT</c>.</summary>
    public const string ScreenshotSize = "WELTAVIO_SCREENSHOT_SIZE";
}
