using System;
using System.Globalization;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Builds date separator nodes.
/// Handles centered style (default) and left-aligned style.
/// </summary>
internal static class DateHeaderBuilder
{
    /// <summary>
    /// Builds the date separator node. Uses the style supplied, or defaults to centered.
    /// </summary>
    public static ITemplateNode BuildDateSeparator(string text, DateHeaderStyle style = DateHeaderStyle.Centered)
    {
        // Any style other than LeftAligned, including values added later, renders centered.
        var align = style == DateHeaderStyle.LeftAligned ? HAlign.Start : HAlign.Center;
        return new DateSeparator(text, new FontSpec("Segoe UI", 12f, "#8E8E93"), align);
    }

    /// <summary>
    /// Builds the two-line header for queued sends: a bold "Send Later" line
    /// above the centered scheduled timestamp. Uses the scheduled send time when
    /// present, otherwise the message date; <see cref="MessageRenderContext.RenderTimeZone"/>
    /// supplies the time zone.
    /// </summary>
    public static ITemplateNode BuildSendLaterHeader(MessageRenderContext ctx)
    {
        // Falls back to the message date when no scheduled time is set, so the header always shows
        // a timestamp.
        var timestampInstant = ctx.ScheduledSendTime ?? ctx.MessageDate;
        var whenLine = new StyledSpan("Send Later", new FontSpec("Segoe UI", 12f, "#8E8E93"), Bold: true);
        var timestampLine = new StyledSpan(FormatScheduledLabel(timestampInstant, ctx.RenderTimeZone), new FontSpec("Segoe UI", 12f, "#8E8E93"));

        var whenBlock = new TextBlock(new[] { whenLine }, HAlign.Center, 1.2f);
        var timestampBlock = new TextBlock(new[] { timestampLine }, HAlign.Center, 1.2f);
        var stack = new VStack(new ITemplateNode[] { whenBlock, timestampBlock }, new Spacing(2f));
        return new Aligned(stack, HAlign.Center);
    }

    /// <summary>
    /// Formats a scheduled send instant as a calendar-aware relative label —
    /// "Today 6:20 PM", "Tomorrow 9:00 AM", "Friday 10:00 AM" within a week,
    /// otherwise "Jul 12 at 9:00 AM". The instant is converted to
    /// <paramref name="timeZone"/> (local when omitted) and compared against the
    /// current date in that zone to pick a prefix.
    /// </summary>
    public static string FormatScheduledLabel(DateTime scheduledSendTime, TimeZoneInfo? timeZone = null)
    {
        var zone = timeZone ?? TimeZoneInfo.Local;
        // Unspecified kind is treated as UTC; Local values are converted from the machine zone
        // into the given zone.
        var instant = scheduledSendTime.Kind switch
        {
            DateTimeKind.Utc => TimeZoneInfo.ConvertTimeFromUtc(scheduledSendTime, zone),
            DateTimeKind.Local => TimeZoneInfo.ConvertTime(scheduledSendTime, zone),
            _ => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(scheduledSendTime, DateTimeKind.Utc), zone),
        };

        // Today is taken in the target zone, not the machine zone, so near midnight the prefix
        // follows the rendering zone.
        var today = TimeZoneInfo.ConvertTime(DateTime.UtcNow, zone).Date;
        // Compares calendar dates, not elapsed time: 11 PM today to 1 AM the next day gives an
        // offset of 1, "Tomorrow".
        var dayOffset = (instant.Date - today).Days;
        var time = instant.ToString("h:mm tt", CultureInfo.InvariantCulture);

        // Past instants (negative offsets) and anything beyond seven days fall to the "MMM d at"
        // form; offsets 2 through 7 show the weekday name.
        return dayOffset switch
        {
            0 => "Today " + time,
            1 => "Tomorrow " + time,
            > 1 and <= 7 => instant.ToString("dddd", CultureInfo.InvariantCulture) + " " + time,
            _ => instant.ToString("MMM d", CultureInfo.InvariantCulture) + " at " + time,
        };
    }
}
