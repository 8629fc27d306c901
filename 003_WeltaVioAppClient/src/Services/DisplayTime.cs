namespace WeltaVio.App.Client.Services;

/// <summary>
/// Presentation-only timestamp conversion and formatting.
///
/// <para>
/// Every conversion in this file is display-only and produces a <b>new</b>
/// value; the source instance is never mutated.
/// </para>
///
/// <para>
/// A timestamp with an unspecified <c>Kind</c> is interpreted as UTC rather
/// than as server-local time.
/// </para>
/// </summary>
internal static class DisplayTime
{
    /// <summary>
    /// Converts a UTC timestamp to the browser's local zone. Already-local
    /// values pass through; unspecified-kind values are treated as UTC.
    /// </summary>
    internal static DateTime ToLocal(DateTime value)
    {
        // The default value is returned untouched so an unset timestamp stays recognisable to the
        // formatters, which test for it and render an empty string.
        if (value == default || value.Kind == DateTimeKind.Local)
        {
            return value;
        }

        // SpecifyKind relabels the value without shifting it, so an unspecified 09:00 is read as
        // 09:00 UTC before conversion.
        var utc = value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return utc.ToLocalTime();
    }

    internal static DateTime? ToLocal(DateTime? value)
    {
        return value is { } v ? ToLocal(v) : null;
    }

    /// <summary>
    /// A coarse "time ago" label (<c>5 min ago</c>, <c>3 hours ago</c>,
    /// <c>5 days ago</c>, <c>2 weeks ago</c>, then years) for "Last Successful
    /// Backup", format exactly as the band mockup renders it.
    /// <paramref name="now"/> is injected so the rule is testable; <c>null</c>
    /// yields the empty string so the caller keeps its mockup spacing.
    /// </summary>
    internal static string Relative(DateTime? value, DateTime now)
    {
        if (value is not { } raw)
        {
            return string.Empty;
        }

        // Only the stored value is converted; now is assumed to already be local.
        var delta = now - ToLocal(raw);
        // A future timestamp, e.g. from clock skew, is clamped to zero and reads "Just now"
        // instead of a negative count.
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }

        if (delta < TimeSpan.FromMinutes(1))
        {
            return "Just now";
        }

        if (delta < TimeSpan.FromHours(1))
        {
            // Truncation, not rounding: 59 min 50 s shows "59 min ago".
            var minutes = (int)delta.TotalMinutes;
            return $"{minutes} min ago";
        }

        if (delta < TimeSpan.FromDays(1))
        {
            var hours = (int)delta.TotalHours;
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }

        // The band from 24 up to 48 hours collapses to "Yesterday", so the day count below always
        // starts at 2.
        if (delta < TimeSpan.FromDays(2))
        {
            return "Yesterday";
        }

        if (delta < TimeSpan.FromDays(7))
        {
            var days = (int)delta.TotalDays;
            return $"{days} days ago";
        }

        if (delta < TimeSpan.FromDays(365))
        {
            // Weeks truncate: 13 days gives 1 week and 364 days gives 52 weeks.
            var weeks = (int)(delta.TotalDays / 7);
            return weeks == 1 ? "1 week ago" : $"{weeks} weeks ago";
        }

        // A year is a flat 365 days with no leap handling, so 730 days gives "2 years ago".
        var ageYears = (int)(delta.TotalDays / 365);
        return ageYears == 1 ? "1 year ago" : $"{ageYears} years ago";
    }

    /// <summary>
    /// Absolute fallback rendering (<c>yyyy-MM-dd HH:mm</c>-style) for
    /// surfaces with no mockup time band.
    /// </summary>
    internal static string Absolute(DateTime value, DateTime now)
    {
        if (value == default)
        {
            return string.Empty;
        }

        var local = ToLocal(value);
        // Only the time is shown when the local date equals now's date, which compares correctly
        // only if now is local too.
        return local.Date == now.Date
            ? local.ToString("HH:mm")
            : local.ToString("MMM d, yyyy HH:mm");
    }

    /// <summary>
    /// The precise "Last Successful Backup" format: <c>May 06 2026, 07:51 PM</c>
    /// — zero-padded day and 12-hour time with AM/PM, no relative phrase. The
    /// value is converted to local time first so the rendered string tracks the
    /// browser's zone.
    /// </summary>
    internal static string AbsoluteFull(DateTime value, DateTime now)
    {
        var local = ToLocal(value);
        // The default check runs after conversion; it still catches an unset input because ToLocal
        // returns the default untouched.
        return local == default
            ? string.Empty
            : local.ToString("MMM dd yyyy, hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The mockup's "Deleted {MM/dd/yyyy hh:mm tt}" form with the word
    /// <c>Deleted</c> prepended — used under the Recently Deleted band for
    /// chats and for kept messages.
    /// </summary>
    internal static string Deleted(DateTime value)
    {
        var local = ToLocal(value);
        return local == default
            ? string.Empty
            : "Deleted " + local.ToString("MM/dd/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }
}
