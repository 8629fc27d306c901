/*
 * Two page-size values: a maximum of 3000 and an interactive page of 200.
 */
namespace WeltaVio.Core.Api;

public static class ApiConstants
{
    public const int MaxPageSize = 3000;
    public const int InteractivePageSize = 200;
}
