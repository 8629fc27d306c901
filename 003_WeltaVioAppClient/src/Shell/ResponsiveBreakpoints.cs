/*
 * Maps a viewport width in pixels to a layout: 1000 or more gives TwoPane, 640 up to 1000 gives
 * OneLarge, and below 640 gives OneSmall. For example, 800 gives OneLarge.
 */
namespace WeltaVio.App.Client.Shell;

internal static class ResponsiveBreakpoints
{
    internal const double TwoPaneMinWidthPx = 1000d;
    internal const double OneLargeMinWidthPx = 640d;

    internal static ResponsiveLayoutMode Resolve(double widthPx)
    {
        if (widthPx >= TwoPaneMinWidthPx)
        {
            return ResponsiveLayoutMode.TwoPane;
        }

        if (widthPx >= OneLargeMinWidthPx)
        {
            return ResponsiveLayoutMode.OneLarge;
        }

        return ResponsiveLayoutMode.OneSmall;
    }
}
