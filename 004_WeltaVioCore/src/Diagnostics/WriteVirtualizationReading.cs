namespace WeltaVio.Core.Diagnostics;


/// <summary>
/// Whether writes under a candidate root are being virtualized, as far as can
/// be read.
/// </summary>
/// <param name="State">One of the state constants below.</param>
/// <param name="EffectivePathShape">The shape of the effective path, when known.</param>
/// <param name="Location">
/// Which candidate root this reading is about — one of the root constants
/// below.
/// </param>
public sealed record WriteVirtualizationReading(
    string State,
    string? EffectivePathShape,
    string Location = WriteVirtualizationReading.ResolvedRoot)
{
    /// <summary>Writes are observed to be redirected.</summary>
    public const string Virtualized = "virtualized";

    /// <summary>The write landed where it was asked to go.</summary>
    public const string NotVirtualized = "not-virtualized";

    /// <summary>Not observable here.</summary>
    public const string Unknown = "unknown";

    /// <summary>Not asked at this candidate root.</summary>
    public const string NotApplicable = "not-applicable";

    /// <summary>The candidate root this probe ran against, as resolved.</summary>
    public const string ResolvedRoot = "root";

    /// <summary>The local app-data directory.</summary>
    public const string LocalAppData = "localappdata";

    /// <summary>The user profile directory.</summary>
    public const string UserProfile = "userprofile";
}
