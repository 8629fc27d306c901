namespace WeltaVio.Service.Backup;

/// <summary>
/// Pure, OS-free decision logic behind the per-UDID Wi-Fi version-exchange pin (no clocks, no I/O).
/// Two independent decisions:
///
/// <para><b>Trip</b> (<see cref="OnExhaustedReachableFin(int, int)"/>) — is a single Wi-Fi attempt's
/// exchange-exhaust terminal? Decides from the device's current unsupported count; the caller persists the
/// returned count.</para>
///
/// <para><b>Pin</b> (<see cref="IsWifiPinnedToUsb"/>) — should Wi-Fi dispatch be withheld at decision time?
/// Reads only the durable <c>WifiVersionExchangeUnsupportedSinceUtc</c> marker; the cooldown window
/// self-releases the pin with no reset step.</para>
/// </summary>
public static class WifiVersionExchangePinPolicy
{
    /// <summary>Inclusive lower bound of the configurable unsupported-count threshold.</summary>
    public const int MinPinThreshold = 1;

    /// <summary>Inclusive upper bound of the configurable unsupported-count threshold.</summary>
    public const int MaxPinThreshold = 10;

    /// <summary>
    /// Applies one exchange-exhaust to the device's running "Wi-Fi version-exchange is unsupported" count
    /// and decides whether the attempt is terminal.
    ///
    /// <para>The attempt is TERMINAL when the incremented count reaches the threshold, i.e.
    /// <c>unsupportedCount + 1 &gt;= pinThreshold</c>. With a threshold of 1 the first exchange-exhausted
    /// Wi-Fi attempt trips; a larger threshold requires that many consecutive exchange-exhausted attempts.</para>
    ///
    /// <para>The threshold is clamped to [<see cref="MinPinThreshold"/>, <see cref="MaxPinThreshold"/>]: a value
    /// below the range behaves as <see cref="MinPinThreshold"/>, a value above it as
    /// <see cref="MaxPinThreshold"/>.</para>
    /// </summary>
    /// <param name="currentCount">The device's current unsupported-exchange count (<c>&lt;= 0</c> treated as 0).</param>
    /// <param name="pinThreshold">Consecutive exchange-exhausts required to trip the durable pin.</param>
    public static (int NewCount, bool IsTerminal) OnExhaustedReachableFin(int currentCount, int pinThreshold)
    {
        // Example: currentCount -3 becomes 0, newCount 1; with threshold 1 this is terminal.
        int floored = currentCount < 0 ? 0 : currentCount;
        int newCount = floored + 1;
        // Example: pinThreshold 0 becomes 1 and 25 becomes 10, so an attempt can never need more
        // than 10 exhausts.
        int threshold = Math.Clamp(pinThreshold, MinPinThreshold, MaxPinThreshold);

        // The count keeps growing past the threshold; every later exhaust is terminal too until
        // the count is reset.
        return (newCount, newCount >= threshold);
    }

    /// <summary>
    /// Capability-aware variant of the trip decision. Returns the core trip's count and terminal flag
    /// unchanged, plus <c>Skipped</c>: <c>true</c> when the core trip is terminal but the device is not
    /// currently Wi-Fi-capable, in which case the pin marker should not be persisted.
    /// </summary>
    /// <param name="wifiCapable">Whether the device is currently Wi-Fi-capable.</param>
    public static (int NewCount, bool IsTerminal, bool Skipped) OnExhaustedReachableFin(
        int currentCount,
        int pinThreshold,
        bool wifiCapable)
    {
        var (newCount, isTerminal) = OnExhaustedReachableFin(currentCount, pinThreshold);
        // Skipped is reported only together with IsTerminal; the count is returned either way.
        return (newCount, isTerminal, isTerminal && !wifiCapable);
    }

    /// <summary>
    /// A successful backup clears the device's unsupported-exchange count.
    /// </summary>
    public static int OnBackupSuccess() => 0;

    /// <summary>
    /// The pin gate: whether Wi-Fi dispatch is withheld for a device at decision time. Pure function of
    /// the durable pin marker, the configured cooldown window, and <paramref name="utcNow"/>.
    ///
    /// <para>Active iff a pin was stamped AND <c>utcNow - pinnedAtUtc &lt; cooldown</c> → <c>true</c>.
    /// No pin, or the cooldown has elapsed → <c>false</c> (Wi-Fi dispatch permitted again). The window is
    /// <c>[stampedAtUtc, stampedAtUtc + cooldown)</c>, so the pin self-releases with no reset step.</para>
    /// </summary>
    /// <param name="unsupportedSinceUtc">The device's durable pin marker (<c>null</c> = never pinned).</param>
    /// <param name="utcNow">The injected UTC clock reading.</param>
    /// <param name="cooldown">The configured re-probe cooldown window.</param>
    public static bool IsWifiPinnedToUsb(DateTime? unsupportedSinceUtc, DateTime utcNow, TimeSpan cooldown)
    {
        if (unsupportedSinceUtc is { } pinnedAtUtc)
        {
            // Example: stamped at 10:00 with a 30-minute cooldown, pinned at 10:29:59 and released
            // at 10:30. A zero or negative cooldown never pins, and a stamp in the future always
            // pins.
            return utcNow - pinnedAtUtc < cooldown;
        }

        return false;
    }
}
