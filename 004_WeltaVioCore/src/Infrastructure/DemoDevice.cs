namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The scripted demo device, which never stands for a live phone.
/// </summary>
public static class DemoDevice
{
    private const string Udid = "DEMO-0000-DEMO-DEVICE";

    /// <summary>True when <paramref name="udid"/> names the demo device.</summary>
    public static bool Is(string? udid) => string.Equals(udid, Udid, StringComparison.OrdinalIgnoreCase);
}
