using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// ETag-aware static-JSON reader against the configured update feed. Builds and sends a conditional GET, honours
/// <see cref="HttpStatusCode.NotModified"/>, otherwise deserializes the body and verifies the manifest's RSA-PSS
/// signature against a pinned in-binary public key before returning. Signature verification is mandatory, so a
/// malformed, key-invalid, or missing signature fails closed with <see cref="ManifestSignatureException"/>.
/// </summary>
/// <remarks>
/// Verification uses RSA-PSS with SHA-256 (<see cref="HashAlgorithmName.SHA256"/>, <see cref="RSASignaturePadding.Pss"/>).
///
/// The signed payload is the manifest re-serialized with <see cref="JsonOptions"/>, with <c>signature</c>
/// replaced by an empty string before serialization so the payload is deterministic regardless of what the
/// on-disk file carries in its <c>signature</c> field.
/// </remarks>
public sealed class UpdateFeedClient : ComponentBase, IUpdateFeedClient
{
    /// <summary>
    /// DER-encoded SubjectPublicKeyInfo bytes of the RSA public key that authorises the update manifest.
    /// </summary>
    private static readonly byte[] PinnedPublicKeySpki = Convert.FromBase64String(
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtreL0I8sOQZ1qMWcvSTeFUNzZmix/1jYIiGQr" +
        "eX7msAyBcAmLXHSeaRj9hkqY22RHjhMpOf5Am5GBl/nrqaZgRBugnLPcVDuYHIX+UBHGYrZvBE3/rGpok" +
        "LLh1QS2zjpCVlnVSYCk7QyCi2+xb7d+qRK94iR40Fe1l4djLJQZ5r2Quw6kgfS2SJl7faOV9Mj7dcVED3Z" +
        "7gn7FPGb40Yq/6zN2mr7XbakR45o2YsCeW5goJafMdFaYejP4BnV2eRkhbDHDbuiMg73StiBn5Q4A+TSP" +
        "WVY53ipE8V2g/qpMMClR4kzkQwIXB3lJtwMSVjWbqOmaAVFuaMtVqNR0Dzw8smYkUbd3H4KuIAVzVcbau" +
        "R358sBX4Q+ZyAoYzXgt4OLi6vhvZV2W8krRVp/3uoSE6YwEtbbv68S+YD/fMNau0CkuOIrXzmWTObEV3g" +
        "HvoiLLCfAn8HMdwOT/tPZctIvBwtXiwe3xeB1WUMfL7kZDi7lXgihR2coxNH3TxAK/NM3AgMBAAE=");

    /// <summary>
    /// Serializer options for reading the manifest and for the signed canonical payload.
    ///
    /// IMPORTANT: the resulting serialized bytes are what the signing key covers. Any change to these options
    /// changes the canonical payload, and every signed manifest must then be regenerated, otherwise verification
    /// fails closed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Fallback used when composing the <c>User-Agent</c> fails or yields an unparsable value, so the
    /// request never goes out without a product identifier.
    /// </summary>
    internal const string FallbackUserAgent = "WeltaVio";

    /// <summary>Test-only alternative pinned key (DER SubjectPublicKeyInfo) used when non-null.</summary>
    internal static byte[]? TestPinnedPublicKeySpkiOverride { get; set; }

    /// <summary>Resolves the key VerifySignature enforces: a test override when one is pinned,
    /// otherwise the provisioned release key. Empty only in a build with no key provisioned.</summary>
    private static byte[] ActivePinnedPublicKeySpki
        => TestPinnedPublicKeySpkiOverride ?? PinnedPublicKeySpki;

    private readonly HttpClient _httpClient;
    private readonly IUpdateFeedUserAgent _userAgent;

    public UpdateFeedClient(HttpClient httpClient, IUpdateFeedUserAgent userAgent, ILogger<UpdateFeedClient> logger)
        : base(logger, "UpdateFeedClient")
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _userAgent = userAgent ?? throw new ArgumentNullException(nameof(userAgent));
    }

    /// <summary>Fetches and (when provided) cache-compares the update manifest. Throws
    /// <see cref="UpdateFeedException"/> for anything other than a 200/304 response, and
    /// <see cref="ManifestSignatureException"/> when the signature does not verify (including when no authoritative
    /// public key is provisioned in this build).</summary>
    /// <exception cref="UpdateFeedException">Network failure, non-200/304 status, or a body that does not deserialize into a <see cref="UpdateManifest"/>.</exception>
    /// <exception cref="ManifestSignatureException">Signature verification failed, or no authoritative public key is provisioned.</exception>
    public async Task<UpdateFeedResult> FetchAsync(
        string manifestUrl,
        string? etag,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            throw new ArgumentException("Manifest URL cannot be null or whitespace.", nameof(manifestUrl));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        ApplyUserAgent(request);
        if (!string.IsNullOrWhiteSpace(etag))
        {
            // Sent as a strong tag; EntityTagHeaderValue throws if the stored value is not a
            // quoted tag.
            request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag, isWeak: false));
        }

        LogDebug("Fetching update manifest from {ManifestUrl} (etag={Etag})", manifestUrl, etag ?? "<none>");

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown as is so cancellation is not reported as a feed failure.
            throw;
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateFeedException($"HTTP request to '{manifestUrl}' failed: {ex.Message}", ex);
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                LogDebug("Manifest unchanged (HTTP 304) for {ManifestUrl}", manifestUrl);
                // On 304 the caller's own ETag is returned so the next request can send it again.
                return new UpdateFeedResult(Manifest: null, ETag: etag);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new UpdateFeedException(
                    $"Unexpected HTTP status {(int)response.StatusCode} ({response.StatusCode}) " +
                    $"fetching manifest from '{manifestUrl}'.");
            }

            // Read as bytes so deserialization sees the body exactly as sent.
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var manifest = DeserializeManifest(body, manifestUrl);
            // Verified before the result or the new ETag are returned, so an unverified manifest
            // is never cached against its tag.
            VerifySignature(manifest);

            // Null when the response has no ETag, so the next fetch is unconditional.
            var responseEtag = response.Headers.ETag?.Tag;
            LogInfo(
                "Verified update manifest version {Version} from {ManifestUrl} (etag={Etag})",
                manifest.Version, manifestUrl, responseEtag ?? "<none>");
            return new UpdateFeedResult(manifest, responseEtag);
        }
    }

    /// <summary>
    /// Identifies this request in the feed's access log. A failure to compose the value is logged and the
    /// <see cref="FallbackUserAgent"/> is used instead; <c>TryParseAdd</c> keeps a malformed composed value
    /// from turning into an exception.
    /// </summary>
    private void ApplyUserAgent(HttpRequestMessage request)
    {
        string? userAgent = null;
        try
        {
            userAgent = _userAgent.Compose();
        }
        catch (Exception ex)
        {
            LogWarning("Could not compose the update-feed User-Agent: {Error}", ex.Message);
        }

        // TryParseAdd returns false on a malformed value, which falls back instead of throwing.
        if (userAgent is null || !request.Headers.UserAgent.TryParseAdd(userAgent))
        {
            request.Headers.UserAgent.ParseAdd(FallbackUserAgent);
        }
    }

    private static UpdateManifest DeserializeManifest(byte[] body, string manifestUrl)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, JsonOptions);
            // A JSON body of null deserializes without error and must be rejected here.
            if (manifest is null)
            {
                throw new UpdateFeedException(
                    $"Manifest body from '{manifestUrl}' deserialized to null.");
            }

            return manifest;
        }
        catch (JsonException ex)
        {
            throw new UpdateFeedException(
                $"Failed to parse manifest JSON from '{manifestUrl}': {ex.Message}", ex);
        }
    }

    private static void VerifySignature(UpdateManifest manifest)
    {
        // Mandatory verification: an empty signature cannot authenticate the
        // feed, so it is rejected — fail closed — rather than parsed or accepted.
        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            throw new ManifestSignatureException("Manifest signature field is empty; cannot verify integrity.");
        }

        // A build without a provisioned RSA public key fails closed.
        var spki = ActivePinnedPublicKeySpki;
        // Checked before any decoding so a build without a key rejects every manifest.
        if (spki.Length == 0)
        {
            throw new ManifestSignatureException(
                "Pinned manifest verification key is not provisioned in this build; manifests cannot be " +
                "trusted. See architecture.md Decision 3.");
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException ex)
        {
            throw new ManifestSignatureException("Manifest signature is not valid base64.", ex);
        }

        // Built from the parsed manifest, so fields the model does not carry are not covered by
        // the signature.
        var payload = BuildSignedPayload(manifest);

        using var rsa = RSA.Create();
        try
        {
            // ImportSubjectPublicKeyInfo throws CryptographicException for
            // malformed inputs (truncated, wrong OID, etc) — translate to
            // ManifestSignatureException so the caller sees one exception
            // type for "the feed is not trustworthy".
            rsa.ImportSubjectPublicKeyInfo(spki, out _);
        }
        catch (CryptographicException ex)
        {
            throw new ManifestSignatureException(
                "Pinned manifest verification key is malformed.", ex);
        }

        // Any mismatch in hash or padding from the signer's settings makes every manifest fail
        // here.
        var verified = rsa.VerifyData(payload, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (!verified)
        {
            throw new ManifestSignatureException(
                "Manifest RSA-PSS-SHA256 signature did not verify against the pinned public key.");
        }
    }

    /// <summary>
    /// Re-serializes the manifest with <see cref="UpdateManifest.Signature"/> blanked out. The resulting bytes
    /// are the exact input the signer is expected to feed into RSA-PSS — the on-disk file may use any whitespace
    /// or formatting, but the payload used for signature verification is canonical and stable here.
    /// </summary>
    private static byte[] BuildSignedPayload(UpdateManifest manifest)
    {
        // A with-expression copy, so the manifest returned to callers keeps its signature.
        var payload = manifest with { Signature = string.Empty };
        return JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
    }
}
