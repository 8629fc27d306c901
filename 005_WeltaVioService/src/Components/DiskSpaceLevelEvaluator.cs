using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// Disk-space level evaluator + toast surfacer. Reads <see cref="DriveInfo.AvailableFreeSpace"/>,
/// classifies into <see cref="DiskSpaceLevel"/>, and, on a level transition, surfaces a
/// level-specific toast or auto-dismisses the active one. Cooldown gating comes through
/// <see cref="INotificationService.CheckCooldown"/> so the user is not toast-bombed if the drive
/// polls low repeatedly.
/// </summary>
public sealed class DiskSpaceLevelEvaluator : ComponentBase, IDiskSpaceLevelEvaluator
{
    /// <summary>
    /// Notification tag the disk-space toasts are posted and dismissed under.
    /// </summary>
    public const string NotificationTag = "backup-drive-low";

    /// <summary>
    /// Cooldown event-type token wired through
    /// <see cref="INotificationService.CheckCooldown(string?, string, int)"/> /
    /// <see cref="INotificationService.ResetCooldown(string?)"/>.
    /// </summary>
    public const string CooldownEventType = "backup-drive-low";

    /// <summary>
    /// Sentinel device-UDID used for the cooldown bucket. The evaluator is global (one drive per
    /// host); keying the cooldown by a synthetic UDID keeps cooldown state on the same dictionary as
    /// per-device toasts without colliding with a real device.
    /// </summary>
    private const string GlobalDeviceUdid = "global";

    private readonly INotificationService _notifications;
    private readonly ServiceConfiguration _config;

    private DiskSpaceLevel _currentLevel = DiskSpaceLevel.Ok;
    private DiskSpaceLevel _lastToastedLevel = DiskSpaceLevel.Ok;
    private readonly object _stateLock = new();

    public DiskSpaceLevelEvaluator(
        INotificationService notifications,
        ServiceConfiguration config,
        ILogger<DiskSpaceLevelEvaluator> logger)
        : base(logger, "DiskSpace")
    {
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <inheritdoc />
    public DiskSpaceLevel CurrentLevel
    {
        get { lock (_stateLock) { return _currentLevel; } }
    }

    /// <inheritdoc />
    public DiskSpaceLevel Classify(long freeBytes)
    {
        // Checks run from most to least severe, so the thresholds must satisfy Block < Critical <
        // Warning; with 5 GB free and Block=1 GB, Critical=10 GB, Warning=20 GB the result is
        // Critical.
        var t = _config.Backup.DiskSpaceThresholds;
        if (freeBytes < t.BlockBytes)        return DiskSpaceLevel.Block;
        if (freeBytes < t.CriticalBytes)     return DiskSpaceLevel.Critical;
        if (freeBytes < t.WarningBytes)      return DiskSpaceLevel.Warning;
        return DiskSpaceLevel.Ok;
    }

    /// <inheritdoc />
    public long? TryProbeFreeBytes(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            // DriveInfo expects a rooted path (`C:\` or `\\server\share`). Resolve via PathRoot so
            // the probe targets the volume holding Backups, not its leaf folder.
            var root = Path.GetPathRoot(path) ?? path;
            var di = new DriveInfo(root);
            // A drive that is not ready, such as an unmounted removable disk, yields null rather
            // than zero, so no level change is triggered.
            if (!di.IsReady)
                return null;

            return di.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            // Best-effort probe — don't propagate filesystem errors. Tray-side null is a no-op.
            LogDebug("Disk-space probe failed for {Path}: {Error}", path, ex.Message);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task EvaluateAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!_config.Backup.DiskSpaceThresholds.Enabled)
            return;

        var freeBytes = TryProbeFreeBytes(path);
        if (freeBytes is null)
            return;

        await EvaluateForFreeBytesAsync(freeBytes.Value, path, cancellationToken).ConfigureAwait(false);
    }

    internal async Task EvaluateForFreeBytesAsync(
        long freeBytes,
        string pathForLogging,
        CancellationToken cancellationToken)
    {
        // Repeated here because this internal entry can be called directly, bypassing
        // EvaluateAsync.
        if (!_config.Backup.DiskSpaceThresholds.Enabled)
            return;

        var newLevel = Classify(freeBytes);
        DiskSpaceLevel previousLevel;
        bool transitioned;

        // Only the level read/swap is locked; notifications run outside the lock, so two
        // concurrent transitions may both post toasts.
        lock (_stateLock)
        {
            previousLevel = _currentLevel;
            transitioned = previousLevel != newLevel;
            if (transitioned)
                _currentLevel = newLevel;
        }

        // Toasts fire only on a level change; staying at Warning across polls posts nothing
        // further.
        if (!transitioned)
            return;

        LogInfo("Backup drive level transition: {Previous} -> {Current} ({FreeBytes} bytes free on {Path})",
            previousLevel, newLevel, freeBytes, pathForLogging);

        // Returning to Ok dismisses the toast but leaves the cooldown in place, so a dip back to
        // the same level inside the window stays silent.
        if (newLevel == DiskSpaceLevel.Ok)
        {
            // Auto-dismiss the previously-posted toast. Cooldown is intentionally NOT
            // touched here.
            try
            {
                _notifications.DismissNotification(NotificationTag);
            }
            catch (Exception ex)
            {
                LogException(ex, "Failed to dismiss disk-space toast");
            }
            return;
        }

        // Toast failures are logged and swallowed; the level has already been updated, so the same
        // transition will not retry the toast.
        try
        {
            await SendToastForLevelAsync(newLevel, freeBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to send disk-space toast for level {Level}", newLevel);
        }
    }

    /// <summary>
    /// Cooldown-gates and posts the appropriate level-specific toast. On a worsening transition the
    /// cooldown is reset first so the user sees the new level even if the previous level's toast was
    /// still inside the cooldown window.
    /// </summary>
    private async Task SendToastForLevelAsync(
        DiskSpaceLevel newLevel,
        long freeBytes,
        CancellationToken cancellationToken)
    {
        var cooldownMinutes = _config.Backup.DiskSpaceThresholds.CooldownMinutes;

        // Worsening transition: clear cooldown so the user sees the new (worse) tier even if a
        // milder tier fired inside the previous window. It is measured against the last toasted
        // tier, not the previous poll, so a dip from Ok back to a tier already toasted is no reset.
        var worsening = newLevel > _lastToastedLevel;
        // Relies on the DiskSpaceLevel enum ordering Ok < Warning < Critical < Block; an improving
        // transition, such as Block to Warning, keeps the cooldown.
        if (worsening)
        {
            _notifications.ResetCooldown(CooldownEventType);
        }

        // A false result means a toast was posted under this event type within cooldownMinutes, so
        // this one is skipped.
        if (!_notifications.CheckCooldown(CooldownEventType, GlobalDeviceUdid, cooldownMinutes))
        {
            LogDebug("Disk-space toast for level {Level} suppressed by cooldown", newLevel);
            return;
        }

        _lastToastedLevel = newLevel;
        var (title, body, mode) = BuildToastContent(newLevel, freeBytes);

        await _notifications.SendInfoNotificationAsync(
            title: title,
            message: body,
            mode: mode,
            tag: NotificationTag,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private static (string Title, string Body, NotificationMode Mode) BuildToastContent(
        DiskSpaceLevel level, long freeBytes)
    {
        // Body shows free space in the largest unit that renders ≥ 1.0.
        var freeText = FormatBytes(freeBytes);

        return level switch
        {
            DiskSpaceLevel.Warning =>
                ("Backup drive low on space",
                 $"WeltaVio backup drive is low on space — {freeText} free. Free up space to keep backups running smoothly.",
                 NotificationMode.Banner),

            DiskSpaceLevel.Critical =>
                ("Backup drive critically low",
                 $"WeltaVio backup drive is critically low — {freeText} free. Backups may fail. Free up space.",
                 NotificationMode.Critical),

            DiskSpaceLevel.Block =>
                ("Backup drive full",
                 $"WeltaVio backup drive is full — only {freeText} free. Please free space; new backups will be refused until space is available.",
                 NotificationMode.Critical),

            // Should never hit this path — Ok transitions are short-circuited before reaching here.
            _ => ("Backup drive", $"Backup drive has {freeText} free.", NotificationMode.Banner),
        };
    }

    /// <summary>
    /// Formats a byte count as the largest unit that renders ≥ 1.0 (TB → GB → MB → KB → B). Used in
    /// the toast body so the user sees a human-meaningful free-space figure rather than a raw
    /// byte count.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        // Negative counts render as "0 B" rather than a signed figure.
        if (bytes < 0)
            return "0 B";

        const double Tb = 1024.0 * 1024.0 * 1024.0 * 1024.0;
        const double Gb = 1024.0 * 1024.0 * 1024.0;
        const double Mb = 1024.0 * 1024.0;
        const double Kb = 1024.0;

        // Units are binary (1024-based) and trimmed to at most two decimals: 1,610,612,736 bytes
        // renders as "1.5 GB".
        if (bytes >= Tb) return $"{bytes / Tb:0.##} TB";
        if (bytes >= Gb) return $"{bytes / Gb:0.##} GB";
        if (bytes >= Mb) return $"{bytes / Mb:0.##} MB";
        if (bytes >= Kb) return $"{bytes / Kb:0.##} KB";
        return $"{bytes} B";
    }
}
