namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Whether the process is packaged, as far as can be read.
/// </summary>
/// <param name="HasIdentity">True only when a package identity was found.</param>
/// <param name="FamilyName">The package family name, when one exists.</param>
public sealed record PackageIdentityReading(bool HasIdentity, string? FamilyName)
{
    /// <summary>No package identity — an unpackaged, conventional process.</summary>
    public static readonly PackageIdentityReading Unpackaged = new(HasIdentity: false, FamilyName: null);

    /// <summary>The question could not be asked of this platform.</summary>
    public static readonly PackageIdentityReading Unknown = new(HasIdentity: false, FamilyName: null) { IsKnown = false };

    /// <summary>False when the question could not be asked, as distinct from answered "no".</summary>
    public bool IsKnown { get; init; } = true;
}
