using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Decoding a change event from an <c>&lt;select&gt;</c>, an input or a checkbox into
/// the value the template fields take.
/// </summary>
internal static class TemplateFieldEvents
{
    /// <summary>
    /// Reads a checkbox <c>&lt;input&gt;</c>'s event: <c>true</c> only when the event
    /// carries a <see cref="bool"/> value of <c>true</c>.
    /// </summary>
    internal static bool ToBool(ChangeEventArgs e)
        => e.Value is bool b && b;

    /// <summary>The event's string value, for selects; empty when there is none.</summary>
    internal static string AsText(ChangeEventArgs e)
        => e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Parses a select's enum value, keeping <paramref name="fallback"/> on an absent
    /// or unrecognized one.
    /// </summary>
    internal static TEnum ParseEnum<TEnum>(ChangeEventArgs e, TEnum fallback)
        where TEnum : struct, Enum
        => Enum.TryParse(e.Value?.ToString(), out TEnum parsed) ? parsed : fallback;

    /// <summary>
    /// Parses an integer input's value with a guard rail: an absent or unparsable
    /// entry falls back, an out-of-range one clamps.
    /// </summary>
    internal static int ParseInt(ChangeEventArgs e, int fallback, int min, int max)
        => int.TryParse(e.Value?.ToString(), out var parsed)
            ? Math.Clamp(parsed, min, max)
            : fallback;

    /// <summary>
    /// Parses a decimal-holding <c>&lt;input type="number"&gt;</c>'s value under the
    /// invariant culture, clamped to <c>min</c>–<c>max</c>. An absent or unparsable
    /// entry keeps <paramref name="fallback"/> rather than throwing — the same guard
    /// rail <see cref="ParseInt"/> gives the integer fields.
    /// </summary>
    internal static decimal ParseDecimal(
        ChangeEventArgs e,
        decimal fallback,
        decimal min,
        decimal max) =>
        decimal.TryParse(
            e.Value?.ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? Math.Clamp(parsed, min, max)
            : fallback;
}
