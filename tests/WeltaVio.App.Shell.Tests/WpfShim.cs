// Compile-only stand-ins for the three WPF types TitleBar.cs's ShellChipStatusBrushConverter names,
// so the title-bar logic beside it builds on net10.0; no test uses them.
namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object? value, Type targetType, object parameter, Globalization.CultureInfo culture);

        object ConvertBack(object? value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(r, g, b);
    }

    public sealed class SolidColorBrush(Color color)
    {
        public Color Color { get; } = color;

        public void Freeze()
        {
        }
    }
}
