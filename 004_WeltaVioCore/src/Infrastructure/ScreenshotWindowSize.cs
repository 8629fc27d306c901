using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>The screenshot-mode window size setting (<see cref="WeltaVioEnvNames.ScreenshotSize"/>), unparsed.</summary>
public static class ScreenshotWindowSize
{
    public static string? RawValue() => EnvironmentalTruth.Get(WeltaVioEnvNames.ScreenshotSize);
}
