using System;
using System.IO;
using System.Text.Json;
using WeltaVio.Core.Infrastructure;
using Microsoft.Extensions.Logging;
using Shared.Environment;

namespace WeltaVio.Core.Licensing
{
    /// <summary>
    /// On-disk <c>license.json</c> license source. Reads the file resolved by
    /// <c>WeltaVioPaths.DataFile</c> unless an explicit path is given.
    ///
    /// Resolves the verifying public key from the well-known key table (#2088) —
    /// there is no key embedded in <c>license.json</c>, so a token from an
    /// unrecognized scheme is not verifiable here.
    /// Caches the verified entitlement and invalidates it via <see cref="Reload"/>.
    /// </summary>
    public sealed class DirectLicenseSource : ComponentBase, ILicenseSource
    {
        /// <summary>Canonical on-disk name for the local license file.</summary>
        public const string LicenseFileName = "license.json";

        private readonly ILicenseVerifier _verifier;
        private readonly string _resolvedPath;
        private readonly object _gate = new();
        private readonly byte[] _pinnedPublicKey;
        /// <summary>
        /// Swapped under _gate by Reload; readers take the current instance and evaluate it outside
        /// the lock.
        /// </summary>
        private Lazy<LicenseEntitlement?>? _cached;

        /// <summary>The fully resolved <c>license.json</c> path (resolver output). Exposed read-only for
        /// startup diagnostics and tests; never affects behaviour (#2046).</summary>
        public string LicenseFilePathResolved => _resolvedPath;

        /// <summary>
        /// Creates a new direct license source.
        /// </summary>
        /// <param name="verifier">Signature verifier — testable seam (see <see cref="LicenseVerifier"/>).</param>
        /// <param name="logger">Diagnostic logger.</param>
        /// <param name="environment">
        /// Optional explicit scheme name (<c>"Dev"</c>/<c>"Prod"</c>, #2088) selecting the pinned public key.
        /// Defaults to the <c>WELTAVIO_ENV</c> environment variable; unset means Release → Prod,
        /// DEBUG → Dev. An unrecognized value falls back to the DEBUG default and is logged.
        /// </param>
        /// <param name="licenseFilePathOverride">
        /// Optional explicit <c>license.json</c> path, used instead of
        /// <c>WeltaVioPaths.DataFile</c> (#2046).
        /// </param>
        public DirectLicenseSource(
            ILicenseVerifier verifier,
            ILogger<DirectLicenseSource> logger,
            string? environment = null,
            string? licenseFilePathOverride = null)
            : base(logger, nameof(DirectLicenseSource))
        {
            _verifier = verifier;
            // WeltaVioPaths.DataFile is the authoritative platform resolver;
            // licenseFilePathOverride lets tests and harnesses swap in a hermetic
            // license.json path without touching the machine-wide base root (#2046).
            _resolvedPath = licenseFilePathOverride ?? WeltaVioPaths.DataFile(LicenseFileName);

            // The warning is logged before Resolve so the fallback choice is recorded even if key
            // decoding then throws.
            if (!LicensePublicKeys.IsRecognizedEnv(environment))
            {
                var rawScheme = environment ?? EnvironmentalTruth.Get("WELTAVIO_ENV") ?? "<null>";
                LogWarning("Unrecognized WELTAVIO_ENV value '{Value}'; falling back to the DEBUG default (Dev public key). Set WELTAVIO_ENV=Prod to verify against the Prod key from a DEBUG build.", rawScheme); // notrace
            }

            // Base64 decoding throws for a malformed table entry, failing construction rather than
            // the first license read.
            _pinnedPublicKey = Convert.FromBase64String(LicensePublicKeys.Resolve(environment));
            _cached = CreateLazyCache();
        }

        /// <inheritdoc />
        public LicenseEntitlement? TryGetEntitlement()
        {
            Lazy<LicenseEntitlement?> cache;
            lock (_gate)
            {
                cache = _cached!;
            }
            // Value runs outside the lock so slow file I/O never blocks Reload;
            // ExecutionAndPublication still ensures one load per cache instance.
            var hit = cache.Value;
            // notrace
            if (hit is not null) LogInfo("License cache hit: {Tier}", hit.Tier);
            return hit;
        }

        /// <inheritdoc />
        public void Reload()
        {
            lock (_gate)
            {
                // A read already in progress finishes against the old instance; only later reads
                // re-verify.
                _cached = CreateLazyCache();
            }
            LogInfo("License cache invalidated; next read will re-verify {Path}", _resolvedPath);
        }

        private Lazy<LicenseEntitlement?> CreateLazyCache()
        {
            return new Lazy<LicenseEntitlement?>(
                () => LoadAndVerify(_verifier, _resolvedPath, _pinnedPublicKey),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        private LicenseEntitlement? LoadAndVerify(ILicenseVerifier verifier, string resolvedPath, byte[] pinnedPublicKey)
        {
            // A missing file is normal for unlicensed installs and is not logged.
            if (!File.Exists(resolvedPath))
            {
                return null;
            }

            LicenseFile? package;
            try
            {
                var json = File.ReadAllText(resolvedPath);
                package = JsonSerializer.Deserialize<LicenseFile>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                // Any read or JSON failure yields null so the aggregator falls back instead of
                // crashing; a null result is also cached until Reload.
                LogWarning("License file could not be parsed: {Message}", ex.Message);
                return null;
            }

            if (package is null || string.IsNullOrWhiteSpace(package.Payload))
            {
                LogWarning("License file is empty or missing payload");
                return null;
            }

            // The next few lines decode the vendor-signed license payload into an entitlement.
            // notrace
            LicenseEntitlement entitlement;
            try
            {
                // A missing signature decodes to an empty array, which verification is left to
                // reject.
                var sig = Convert.FromBase64String(package.Signature ?? string.Empty);
                entitlement = verifier.Verify(package.Payload, sig, pinnedPublicKey);
            }
            catch (Exception ex)
            {
                LogWarning("License signature invalid or verification failed: {Message}", ex.Message);
                return null;
            }

            var now = DateTime.UtcNow;
            // A license outside full validity but within LEP validity is still returned.
            if (!entitlement.CompleteHonoured(now) && !entitlement.LepHonoured(now))
            {
                LogWarning("License is expired beyond grace (ExpiresAt={ExpiresAt})", entitlement.ExpiresAt);
                return null;
            }

            return entitlement;
        }

        /// <summary>Outer wrapper the vendor portal emits for direct (non-App-Store) installs.</summary>
        private sealed record LicenseFile(string Payload, string? Signature, string? PublicKey);
    }
}
