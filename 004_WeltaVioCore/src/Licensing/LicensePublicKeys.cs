namespace WeltaVio.Core.Licensing;

/// <summary>
/// The registered Ed25519 public key for each signing environment.
/// </summary>
public static class LicensePublicKeys
{
    /// <summary>The registered public key for the <c>dev</c> environment.</summary>
    public const string Dev = "n500qW4SxGO5Pg4p1csczIgk75KJs3lwXpPuT5OY+nA=";

    /// <summary>The registered public key for the <c>prod</c> environment.</summary>
    public const string Prod = "ExlbY7ty6hZU4GAyTpfd7sx1MFbynGBYPdgWRC9pDzk=";

    /// <summary>
    /// Resolves the registered public key for a signing environment.
    /// </summary>
    /// <param name="env">The environment to resolve. Every environment resolves to Prod.</param>
    public static string Resolve(string? env = null) => Prod;

    /// <summary>Whether <paramref name="env"/> is recognised on this product. Every environment
    /// is.</summary>
    /// <param name="env">The environment to check.</param>
    public static bool IsRecognizedEnv(string? env) => true;
}
