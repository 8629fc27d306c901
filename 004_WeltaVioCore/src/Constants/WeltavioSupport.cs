namespace WeltaVio.Core.Constants;

/// <summary>
/// Public WeltaVio support contact. Single source of truth shared by the web employer-verify page
/// (mirrored in the flat 404 page and the MSIX installer string tables) and the native client splash.
/// Keeping it here ensures every surface — native and web — cannot drift if the address ever
/// changes.
/// </summary>
public static class WeltavioSupport
{
    /// <summary>The public WeltaVio support address.</summary>
    public const string EmailAddress = "support@helpdesk.example";
}
