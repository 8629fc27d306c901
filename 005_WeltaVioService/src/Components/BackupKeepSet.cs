using Microsoft.Extensions.Logging;
using Netimobiledevice.InstallationProxy;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;
using Microsoft.Extensions.Logging.Abstractions;

namespace WeltaVio.Service.Components;

/// <summary>
/// Builds the per-install keep-set consumed by the backup container filter.
///
/// We browse the device's installed apps, keep only Messages and its app
/// extensions, and collect the per-install UUID segment from each app's
/// <c>Container</c> path (with <c>Path</c> as fallback).
/// The per-install UUID is the last path segment of the container path.
/// </summary>
public static class BackupKeepSet
{
    /// <summary>The Messages app's bundle identifier.</summary>
    private const string AppleMessagesBundleId = "com.apple.MobileSMS";

    /// <summary>Prefix shared by Apple's Messages-related app extensions.</summary>
    private const string AppleMessagesExtensionsPrefix = "com.apple.messages.";

    /// <summary>
    /// Browse installed apps and return the set of keep-UUIDs we should NOT
    /// filter out of the backup. Bounded by <paramref name="browseTimeout"/>
    /// so a stuck device-side enumeration on Wi-Fi can't deadlock the stager. On
    /// timeout, an empty keep-set is returned (preserves pre-filter behavior).
    /// </summary>
    /// <remarks>
    /// Safe by design: an empty or partial set only loses the filter savings,
    /// never correctness — every file still ships as today.
    /// </remarks>
    public static async Task<IReadOnlySet<string>> BuildAsync(
        LockdownServiceProvider lockdown,
        ILogger? logger = null,
        CancellationToken cancellationToken = default,
        TimeSpan? browseTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(lockdown);
        ILogger log = logger ?? NullLogger.Instance;

        using CancellationTokenSource? timeoutCts = browseTimeout is { } bt ? new CancellationTokenSource(bt) : null;
        using CancellationTokenSource? linked = timeoutCts is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        // When no timeout is given, the caller's token is used directly; the catch filters below
        // compare this token with the caller's to tell a timeout from caller cancellation.
        CancellationToken token = linked?.Token ?? cancellationToken;

        try
        {
            using InstallationProxyService installation =
                new InstallationProxyService(lockdown, NullLogger.Instance);

            // No filter-by-bundle on the wire, we filter client-side.
            // Keys: CFBundleIdentifier (use as filter), Path + Container (per-install UUID source; Container first).
            DictionaryNode options = new DictionaryNode
            {
                { "ApplicationType", new StringNode("Any") },
            };
            ArrayNode wantedKeys = new ArrayNode
            {
                new StringNode("CFBundleIdentifier"),
                new StringNode("Path"),
                new StringNode("Container"),
            };

            ArrayNode apps = await installation.Browse(options, wantedKeys, token).ConfigureAwait(false);

            // Ordinal comparison, so a UUID that differs only in letter case counts as a separate
            // entry.
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            int totalApps = 0;
            int matchedApps = 0;
            foreach (PropertyNode entry in apps)
            {
                // Non-dictionary entries are skipped before counting, so totalApps counts only
                // dictionary entries.
                if (entry is not DictionaryNode dict) continue;
                totalApps++;
                if (!dict.TryGetValue("CFBundleIdentifier", out PropertyNode? bundleNode)) continue;
                string? bundleId = bundleNode?.AsStringNode()?.Value;
                if (string.IsNullOrEmpty(bundleId) || !IsKeepBundle(bundleId)) continue;

                string? container = TryGetString(dict, "Container");
                // Container is tried first; Path is consulted only when Container is absent or its
                // last segment is not UUID-shaped.
                string? uuid = ExtractTrailingUuid(container) ?? ExtractTrailingUuid(TryGetString(dict, "Path"));
                if (uuid is null)
                {
                    // An app that matched by bundle but yields no UUID is not counted in
                    // matchedApps.
                    continue;
                }

                keep.Add(uuid);
                matchedApps++;
            }

            log.LogInformation(
                "BackupKeepSet built: {KeepCount} keep-UUIDs from {MatchedApps} matched apps of {TotalApps} installed",
                keep.Count, matchedApps, totalApps);
            return keep;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Timeout-bounded path — our own linked CTS fired, not the caller's ct.
            log.LogWarning(
                "BackupKeepSet Browse exceeded its {TimeoutSec:F0}s Wi-Fi bound — falling back to empty keep-set (keep-all); backup continues",
                browseTimeout?.TotalSeconds ?? 0);
            // A fresh empty set means no container is exempted, the same result the timeout and
            // failure paths give.
            return new HashSet<string>(StringComparer.Ordinal);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a caller's cancellation is never turned into an empty keep-set.
            throw; // caller cancellation propagates
        }
        catch (Exception ex)
        {
            // Don't let an installation-proxy failure abort the backup — the
            // filter degrades to a no-op (keep-all). Keep going.
            log.LogWarning(ex, "BackupKeepSet build failed — falling back to empty keep-set (no mid-backup container savings)");
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// True if <paramref name="bundleId"/> belongs to the Messages app or one of
    /// Apple's Messages-related app extensions.
    /// </summary>
    public static bool IsKeepBundle(string bundleId)
    {
        if (string.IsNullOrEmpty(bundleId)) return false;
        if (bundleId == AppleMessagesBundleId) return true;
        // Ordinal prefix match: "com.apple.messages.x" matches, but "com.apple.Messages.x" does
        // not.
        if (bundleId.StartsWith(AppleMessagesExtensionsPrefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Extract the last path segment of <paramref name="path"/> and return it
    /// only if it looks like a UUID container identifier (at least 32 hex
    /// characters, dashes allowed). Returns <c>null</c> for the common miss
    /// where the path ends with a filename (e.g. <c>Library/Preferences/foo.plist</c>).
    /// </summary>
    public static string? ExtractTrailingUuid(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Trailing slashes are trimmed first so ".../ABCD.../" still yields its last segment
        // instead of an empty one.
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        string segment = slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
        // Accept 32+ char hex-with-optional-dashes strings. Rejects filenames.
        if (segment.Length < 32) return null;
        foreach (char c in segment)
        {
            bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!hex && c != '-') return null;
        }
        return segment;
    }

    /// <summary>
    /// Read <paramref name="key"/> as a string node.
    /// Returns <c>null</c> on any read error (dictionary miss, cast failure).
    /// </summary>
    private static string? TryGetString(DictionaryNode dict, string key)
    {
        // A missing key and a null node both count as absent.
        if (!dict.TryGetValue(key, out PropertyNode? node) || node is null) return null;
        try
        {
            return node.AsStringNode()?.Value;
        }
        catch
        {
            return null;
        }
    }
}
