namespace WeltaVio.App.Client.Services;

/// <summary>Where support requests go (the address the Support section shows).</summary>
internal static class SupportContact
{
    internal const string Email = "support@weltavio.com";
}
