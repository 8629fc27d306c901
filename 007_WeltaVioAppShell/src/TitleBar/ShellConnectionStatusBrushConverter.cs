/*
 * WPF one-way converter that maps a ShellConnectionStatus to one of three shared, frozen status
 * brushes.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace WeltaVio.App.Shell.TitleBar;

public sealed class ShellConnectionStatusBrushConverter : IValueConverter
{
    public static SolidColorBrush ConnectedBrush { get; } = Frozen(Color.FromRgb(0x3F, 0xB9, 0x50));

    public static SolidColorBrush ConnectingBrush { get; } = Frozen(Color.FromRgb(0xE6, 0xA2, 0x3C));

    public static SolidColorBrush DisconnectedBrush { get; } = Frozen(Color.FromRgb(0x88, 0x88, 0x88));

    public static SolidColorBrush BrushFor(ShellConnectionStatus status) =>
        status switch
        {
            ShellConnectionStatus.Connected => ConnectedBrush,
            ShellConnectionStatus.Connecting => ConnectingBrush,
            _ => DisconnectedBrush,
        };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BrushFor(value is ShellConnectionStatus s ? s : ShellConnectionStatus.Disconnected);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("ShellConnectionStatusBrushConverter is one-way.");

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so the static instances can be used from threads
        // other than the one that created them.
        brush.Freeze();
        return brush;
    }
}
