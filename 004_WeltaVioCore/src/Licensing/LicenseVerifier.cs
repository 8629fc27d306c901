using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WeltaVio.Core.Entitlements;
using NSec.Cryptography;

namespace WeltaVio.Core.Licensing;

/// <summary>
/// Verifies license signatures and decodes entitlements using Ed25519.
/// </summary>
public class LicenseVerifier : ILicenseVerifier
{
    /// <summary>
    /// Verifies the signature of a license and extracts its entitlement.
    /// </summary>
    /// <param name="licenseJson">The raw JSON content of the license.</param>
    /// <param name="signature">The Ed25519 signature of the license.</param>
    /// <param name="publicKey">The Ed25519 public key used for verification.</param>
    /// <returns>The decoded license entitlement.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the signature is invalid.</exception>
    public LicenseEntitlement Verify(string licenseJson, byte[] signature, byte[] publicKey)
    {
        // A malformed document throws JsonException here, before any signature work.
        var document = JsonDocument.Parse(licenseJson);
        var root = document.RootElement;

        // Every license claim, licensee included, is inside the signed domain: the whole document is
        // canonicalised and verified, so a claim that is added, stripped or altered fails the signature.
        var algorithm = SignatureAlgorithm.Ed25519;
        // The key must be a raw 32-byte Ed25519 public key. Any other blob makes the import throw
        // rather than return false.
        var key = PublicKey.Import(algorithm, publicKey, KeyBlobFormat.RawPublicKey);

        // Verification runs over the canonical form, not the received text. The signer must
        // produce the same bytes: keys sorted ordinally, no whitespace, and scalars exactly as
        // written, escapes included.
        var canonical = Canonicalize(root);
        var dataBytes = Encoding.UTF8.GetBytes(canonical);

        // Verify returns false on a bad or wrongly sized signature rather than throwing. Nothing
        // below runs on an unverified document.
        if (!algorithm.Verify(key, dataBytes, signature))
        {
            throw new InvalidOperationException("Invalid license signature");
        }

        // Enum.Parse is case-sensitive and throws on an unknown tier name. A missing "tier"
        // property throws KeyNotFoundException.
        var tier = Enum.Parse<LicenseTier>(root.GetProperty("tier").GetString()!);
        // RoundtripKind keeps a trailing Z as DateTimeKind.Utc. The grace checks compare this
        // value against the caller's "now" without converting it.
        var expiresAt = DateTime.Parse(
            root.GetProperty("expiresAt").GetString()!,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
        // CustomerId is optional — self-minted dev licences omit it.
        var customerId = root.TryGetProperty("customerId", out var cid)
            ? cid.GetString() ?? string.Empty
            : string.Empty;
        // Licensee is optional. Both a missing property and an explicit null value normalise to
        // string.Empty here.
        var licensee = root.TryGetProperty("licensee", out var lic)
            ? lic.GetString() ?? string.Empty
            : string.Empty;
        // An absent, null or false `lep` all read as false.
        var lep = root.TryGetProperty("lep", out var lepEl) && lepEl.ValueKind == JsonValueKind.True;
        // Only a JSON string is parsed. A null or non-string value leaves LepExpiresAt null, so
        // LepExpiry falls back to ExpiresAt.
        var lepExpiresAt = root.TryGetProperty("lepExpiresAt", out var lepExEl) && lepExEl.ValueKind == JsonValueKind.String
            ? DateTime.Parse(lepExEl.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : (DateTime?)null;
        // `cadence` is the signed `annual | monthly` discriminator; anything but "monthly",
        // including its absence, reads as Annual.
        var cadence = root.TryGetProperty("cadence", out var cadenceEl)
                      && cadenceEl.ValueKind == JsonValueKind.String
                      && string.Equals(cadenceEl.GetString(), "monthly", StringComparison.OrdinalIgnoreCase)
            ? BillingCadence.Monthly
            : BillingCadence.Annual;
        // Every value here comes from the document that passed the signature check above.
        return new LicenseEntitlement(tier, expiresAt, customerId, licensee, lep, lepExpiresAt, cadence);
    }

    /// <summary>
    /// Serialises a JSON element in canonical form: object keys sorted by their raw name with
    /// <see cref="System.StringComparer.Ordinal"/>, each key escaped with
    /// <see cref="JsonEncodedText"/> using the default encoder, <c>"key":value</c> joined with
    /// <c>,</c>, wrapped in <c>{}</c>, no whitespace; arrays join element canonicalisations with
    /// <c>,</c> wrapped in <c>[]</c>; strings, numbers, <c>true</c> / <c>false</c> / <c>null</c> emit
    /// as their raw JSON text.
    /// </summary>
    private static string Canonicalize(JsonElement element)
    {
        // Objects are rebuilt with sorted keys, so reordering properties keeps the signature
        // valid. Adding, removing or changing any property breaks it.
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal ordering compares UTF-16 code units, so the result does not depend on
            // culture.
            var pairs = element.EnumerateObject()
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => $"\"{JsonEncodedText.Encode(p.Name)}\":{Canonicalize(p.Value)}");
            return "{" + string.Join(",", pairs) + "}";
        }
        // Array order is kept as-is. Reordering elements changes the canonical bytes.
        if (element.ValueKind == JsonValueKind.Array)
        {
            var items = element.EnumerateArray().Select(Canonicalize);
            return "[" + string.Join(",", items) + "]";
        }
        // Primitives, strings included, use their raw JSON text.
        return element.GetRawText();
    }
}
