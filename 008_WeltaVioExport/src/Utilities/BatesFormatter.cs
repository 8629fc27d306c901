/*
 * Formats Bates labels from the template's prefix, padding width and separator. Next hands out
 * consecutive numbers from a running counter, while ForPage formats any number without touching
 * that counter.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Export.Utilities;

public sealed class BatesFormatter
{
    private readonly string _prefix;
    private readonly int _paddingWidth;
    private readonly BatesSeparator _separator;
    private int _current;

    public BatesFormatter(ExportTemplate template, int? startNumberOverride = null)
    {
        _prefix = template.BatesPrefix ?? string.Empty;
        // Width is held to the range 2 to 8, so a template width of 10 becomes 8 and a width of 0
        // becomes 2.
        _paddingWidth = System.Math.Clamp(template.BatesPaddingWidth, 2, 8);
        _separator = template.BatesSeparator;
        // An override takes precedence over the template's start number. A start below 1 is raised
        // to 1.
        _current = startNumberOverride ?? template.BatesStartNumber;
        if (_current < 1)
        {
            _current = 1;
        }
    }

    public string Next()
    {
        var formatted = Format(_prefix, _current, _paddingWidth, _separator);
        _current++;
        return formatted;
    }

    public string ForPage(int pageNumber) => Format(_prefix, pageNumber, _paddingWidth, _separator);

    public static string Format(string prefix, int number, int paddingWidth, BatesSeparator separator)
    {
        // PadLeft only adds zeros and never truncates, so width 3 with number 12345 stays "12345".
        // Prefix "ABC", number 42, width 4 and Hyphen give "ABC-0042". Any unrecognized separator
        // falls back to a hyphen.
        var padded = number.ToString().PadLeft(paddingWidth, '0');
        return separator switch
        {
            BatesSeparator.None         => prefix + padded,
            BatesSeparator.Hyphen       => prefix + "-" + padded,
            BatesSeparator.Underscore   => prefix + "_" + padded,
            _                           => prefix + "-" + padded,
        };
    }
}
