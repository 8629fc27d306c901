namespace WeltaVio.Core.Licensing;

/// <summary>
/// The freemium product gate: what the app will act on. Free is a fully functional baseline (extract only); Complete adds render and export.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Extract-only baseline. The default every build starts in; document generation (render/export) is not permitted.
    /// </summary>
    Free,

    /// <summary>
    /// Full product — extract plus render and export. Granted only by a verified paid token.
    /// </summary>
    Complete,
}
