using System;
using WeltaVio.Core.Entitlements;

namespace WeltaVio.Service.Entitlements;

/// <summary>
/// Resolves message-import and export age limits against request hints.
/// </summary>
public static class MessageWindowPolicy
{
    /// <summary>
    /// Entitlement-only resolution: the message cutoff before any client hint.
    /// Use <see cref="ClampToCutoff"/> before filtering or loading messages.
    /// </summary>
    public static DateTime? ResolveEntitlementCutoff(IEntitlementService entitlements, DateTime utcNow) =>
        ResolveCutoffForWindow(entitlements.MessageWindowDays, utcNow);

    /// <summary>
    /// Entitlement-only export cutoff.
    /// </summary>
    public static DateTime? ResolveExportCutoff(IEntitlementService entitlements, DateTime utcNow) =>
        ResolveCutoffForWindow(entitlements.ExportWindowDays, utcNow);

    private static DateTime? ResolveCutoffForWindow(int windowDays, DateTime utcNow)
    {
        // A window of int.MaxValue days means no limit; AddDays with it would also overflow.
        if (windowDays >= int.MaxValue)
            return null;

        // Zero or negative windows are also treated as no limit, not as an empty window.
        if (windowDays <= 0)
            return null;

        // Example: a window of 30 days at 2:00 UTC gives 30 days earlier at 2:00.
        return utcNow.AddDays(-windowDays);
    }

    /// <summary>
    /// Effective cutoff for paginated message pages: entitlement floor plus the client
    /// <c>fromDate</c> hint, clamped so the hint can only narrow further.
    /// </summary>
    public static DateTime? ResolveEffectiveCutoff(
        DateTime? clientHint,
        IEntitlementService entitlements,
        DateTime utcNow)
    {
        var entitlementCutoff = ResolveEntitlementCutoff(entitlements, utcNow);
        return ClampToCutoff(clientHint, entitlementCutoff);
    }

    /// <summary>
    /// Pure clamp: client hint narrows but never widens past the entitlement floor.
    /// </summary>
    public static DateTime? ClampToCutoff(DateTime? clientHint, DateTime? entitlementCutoff)
    {
        // Normalize before comparing; a Local hint would otherwise be compared against a UTC
        // cutoff by raw ticks.
        var normalizedHint = Normalize(clientHint);
        if (!entitlementCutoff.HasValue)
            return normalizedHint;
        if (!normalizedHint.HasValue)
            return entitlementCutoff;
        // The later of the two wins, so a hint can narrow the range but never reach older than the
        // entitlement.
        return normalizedHint.Value > entitlementCutoff.Value
            ? normalizedHint
            : entitlementCutoff;
    }

    /// <summary>
    /// Whether the effective cutoff narrowed a client hint (UI can warn rather than silently hide history).
    /// </summary>
    public static bool WasClamped(DateTime? clientHint, DateTime? effectiveCutoff)
    {
        if (!effectiveCutoff.HasValue)
            return false;

        var normalizedHint = Normalize(clientHint);
        // A missing hint counts as clamped whenever a cutoff exists, because the client asked for
        // all history.
        return !normalizedHint.HasValue || normalizedHint.Value < effectiveCutoff.Value;
    }

    /// <summary>
    /// Cutoff as a hint — <c>null</c> when the cutoff is the default value.
    /// </summary>
    public static DateTime? AsHint(DateTime cutoff)
    {
        // default(DateTime) is treated as "no cutoff".
        return cutoff == default ? null : cutoff;
    }

    private static DateTime? Normalize(DateTime? value)
    {
        if (!value.HasValue)
            return null;

        return value.Value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc),
        };
    }
}
