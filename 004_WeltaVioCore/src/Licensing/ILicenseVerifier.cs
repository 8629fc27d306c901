namespace WeltaVio.Core.Licensing;

/// <summary>
/// Verifies a license token's Ed25519 signature and parses its entitlement. Verification is the seam that decides whether a token is trusted at all: pure-compute verification needs no hardware, window, or UI type, so it belongs in Core and stays mockable.
/// </summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// Verifies <paramref name="signature"/> over the exact UTF-8 bytes of <paramref name="licenseJson"/> against the raw 32-byte Ed25519 <paramref name="publicKey"/>. Returns a definite entitlement only for a well-formed, current-schema, validly-signed payload; returns <c>null</c> for any malformed, truncated, schema-mismatched, or wrongly-signed input.
    /// </summary>
    /// <param name="licenseJson">The distributor's exact transcription of the license file — verification is over these bytes verbatim, never a re-serialization.</param>
    /// <param name="signature">The raw 64-byte Ed25519 signature.</param>
    /// <param name="publicKey">The raw 32-byte Ed25519 public key.</param>
    /// <returns>The verified entitlement, or <c>null</c> if the token is not trustworthy.</returns>
    LicenseEntitlement? Verify(string licenseJson, byte[] signature, byte[] publicKey);
}
