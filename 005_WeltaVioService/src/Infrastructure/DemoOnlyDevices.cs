using Shared.Environment;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Demo-only mode (<c>WELTAVIO_DEMO_ONLY_DEVICES</c> set to 1 or true): the roster shows the demo device alone.</summary>
public static class DemoOnlyDevices
{
    public static bool IsEnabled()
    {
        var value = EnvironmentalTruth.Get(WeltaVioEnvNames.DemoOnlyDevices)?.Trim();
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
