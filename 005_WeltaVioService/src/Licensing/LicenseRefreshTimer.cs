using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Licensing;

namespace WeltaVio.Service.Licensing;

/// <summary>
/// Hosted service that periodically pulls the signed machine-license blob from the
/// License Provider (Vercel) and stores it to ProgramData.
///
/// Design contract (per Licensing.Design.Manifest.md §9):
/// - Tick every 24 hours (±10% jitter to avoid thundering herd)
/// - Receives the signed blob {payload, signature, publicKey(Base64, not authoritative)} from Vercel
/// - Pins the public key; ignores the publicKey echoed by Vercel
/// - Calls LicenseVerifier.Verify on the payload; rejects if signature invalid or beyond grace
/// - On success: writes blob to ProgramData/license.json, broadcasts LicenseRefreshed SignalR message
/// - On failure: retains cached license (no degradation; offline operation is fully supported)
/// - Network/parse errors: logs warning, does not crash (retained-license behavior)
/// - Exposes RedeemAsync for one-time license key redemption
/// </summary>
public class LicenseRefreshTimer : ComponentBase, IHostedService, IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets lower-case JSON names such as "payload" bind to the
    /// PascalCase record fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IStatusBroadcaster _broadcaster;
    private readonly ILicenseVerifier _licenseVerifier;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LicenseRefreshTimerOptions _options;
    private readonly AtomicFileWriter _fileWriter;
    private readonly string _licenseFilePath;
    private readonly byte[] _pinnedPublicKey;

    private PeriodicTimer? _timer;
    private Task? _executingTask;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Initialises the refresh timer with the supplied options.
    /// </summary>
    /// <param name="broadcaster">Broadcaster for LicenseRefreshed push.</param>
    /// <param name="licenseVerifier">Verifier for the signed machine-license blob.</param>
    /// <param name="httpClientFactory">HTTP client factory for pulling the signed blob from Vercel.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="options">Timer options (interval, endpoint URL, timeout).</param>
    public LicenseRefreshTimer(
        IStatusBroadcaster broadcaster,
        ILicenseVerifier licenseVerifier,
        IHttpClientFactory httpClientFactory,
        ILogger<LicenseRefreshTimer> logger,
        IOptions<LicenseRefreshTimerOptions> options)
        : this(broadcaster, licenseVerifier, httpClientFactory, logger, options, new AtomicFileWriter(), null)
    {
    }

    /// <summary>
    /// Initializes the refresh timer with the supplied options and an optional file path override.
    /// </summary>
    /// <param name="broadcaster">Broadcaster for LicenseRefreshed push.</param>
    /// <param name="licenseVerifier">Verifier for the signed machine-license blob.</param>
    /// <param name="httpClientFactory">HTTP client factory for pulling the signed blob from Vercel.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="options">Timer options (interval, endpoint URL, timeout).</param>
    /// <param name="licenseFilePathOverride">Test-only: override for the persisted license.json path.</param>
    internal LicenseRefreshTimer(
        IStatusBroadcaster broadcaster,
        ILicenseVerifier licenseVerifier,
        IHttpClientFactory httpClientFactory,
        ILogger<LicenseRefreshTimer> logger,
        IOptions<LicenseRefreshTimerOptions> options,
        string? licenseFilePathOverride)
        : this(broadcaster, licenseVerifier, httpClientFactory, logger, options, new AtomicFileWriter(), licenseFilePathOverride)
    {
    }

    /// <summary>
    /// Initializes the refresh timer with all runtime dependencies and optional test overrides.
    /// The <paramref name="fileWriter"/> parameter allows FAULT-002 chaos injection via
    /// <c>ChaosAtomicFileWriter</c> without changing the public production constructor.
    /// </summary>
    /// <param name="broadcaster">Broadcaster for LicenseRefreshed push.</param>
    /// <param name="licenseVerifier">Verifier for the signed machine-license blob.</param>
    /// <param name="httpClientFactory">HTTP client factory for pulling the signed blob from Vercel.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="options">Timer options (interval, endpoint URL, timeout).</param>
    /// <param name="fileWriter">Atomic file writer; defaults to <see cref="AtomicFileWriter"/>. Inject ChaosAtomicFileWriter for temp-file-failure testing.</param>
    /// <param name="licenseFilePathOverride">Test-only: override for the persisted license.json path.</param>
    /// <param name="environment">Optional override for environment resolution (consumed by public key selection). Null resolves from code signing.</param>
    internal LicenseRefreshTimer(
        IStatusBroadcaster broadcaster,
        ILicenseVerifier licenseVerifier,
        IHttpClientFactory httpClientFactory,
        ILogger<LicenseRefreshTimer> logger,
        IOptions<LicenseRefreshTimerOptions> options,
        AtomicFileWriter fileWriter,
        string? licenseFilePathOverride,
        string? environment = null)
        : base(logger, "LicenseRefreshTimer")
    {
        ArgumentNullException.ThrowIfNull(broadcaster);
        ArgumentNullException.ThrowIfNull(licenseVerifier);
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(fileWriter);
        _broadcaster = broadcaster;
        _licenseVerifier = licenseVerifier;
        _httpClientFactory = httpClientFactory;
        // Value is checked as well as options itself, because a wrapper can hold a null value.
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        _fileWriter = fileWriter;

        // Both refresh and redeem write to this path, and every refresh reads the customer id back
        // from it.
        _licenseFilePath = licenseFilePathOverride ?? WeltaVioPaths.DataFile("license.json");

        // Pin the public key at startup (§9: ignore the remote-supplied publicKey; use this constant)
        _pinnedPublicKey = Convert.FromBase64String(LicensePublicKeys.Resolve(environment));
    }

    /// <summary>
    /// Starts the background refresh loop.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Completed task.</returns>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linking to the host token lets both host shutdown and StopAsync cancel the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // §9 ±10% jitter: multiply interval by a random factor in [0.9, 1.1]
        TimeSpan baseInterval = TimeSpan.FromHours(_options.IntervalHours);
        // Example: 24 hours gives a jitter of 2.4 hours, so the period falls between 21.6 and 26.4
        // hours. It is picked once per start and then stays fixed.
        double jitterMs = baseInterval.TotalMilliseconds * 0.10;
        double jitteredMs = baseInterval.TotalMilliseconds + (Random.Shared.NextDouble() * 2.0 - 1.0) * jitterMs;

        _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(jitteredMs));
        // Not awaited, so StartAsync returns at once and the host can start while the first
        // refresh is still running.
        _executingTask = ExecuteAsync(_cts.Token);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the background refresh loop.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Completed task.</returns>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // A timer that was never started has no loop to stop.
        if (_executingTask is null)
        {
            return;
        }

        try
        {
            // Cancelling wakes up both the tick wait and any HTTP request in progress.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Token source already disposed; nothing to cancel
        }

        // Use WaitAsync instead of Task.WhenAny(t, Task.Delay()) to avoid leaking a pending
        // Task.Delay timer per StopAsync call.
        try
        {
            // This gives up waiting when the host's stop token fires, and the loop may still be
            // running at that point.
            await _executingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled via CancellationTokenSource; suppress — host is shutting down.
        }
    }

    private async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Immediate first refresh so existing-entitlement users do not wait up to one full
        // interval after install to see REFRESHED broadcast and unlock Full UI.
        await RefreshLicenseAsync(cancellationToken).ConfigureAwait(false);

        // The timer is always set in StartAsync before this loop is started. The wait throws
        // OperationCanceledException once stop cancels the token.
        while (await _timer!.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            await RefreshLicenseAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Performs a single license refresh cycle: GET blob → parse → verify → optionally persist → broadcast.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    protected virtual async Task RefreshLicenseAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Early skip: without a persisted license there is nothing to refresh yet. Calling
            // the empty-query endpoint produces a guaranteed 400 and is both wasteful and a
            // red herring for operators reading logs. Wait for activation to write the file.
            string customerId = TryReadPersistedCustomerId();
            // Also covers an unreadable or corrupt file and a payload with no customerId, since
            // all of these produce an empty string.
            if (string.IsNullOrEmpty(customerId))
            {
                LogInfo("No persisted license file — skipping refresh (waiting on activation)");
                // Redeem is the only thing that writes the file, so refresh stays idle until a
                // redeem succeeds.
                return;
            }

            // Append customer identity on every refresh poll so the backend can return a
            // fresh signed token for this customer.
            string requestUrl = AppendCustomerIdQuery(_options.LicenseEndpointUrl, customerId);

            HttpClient client = _httpClientFactory.CreateClient();

            using CancellationTokenSource requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout applies only to the request, so a slow server cannot hold up shutdown or
            // the next tick.
            requestCts.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));

            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(requestUrl, requestCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (requestCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                LogWarning("License refresh timed out after {TimeoutSeconds}s — retaining existing license", _options.TimeoutSeconds);
                return;
            }

            // Any non-2xx status leaves license.json untouched.
            if (!response.IsSuccessStatusCode)
            {
                LogWarning("License refresh failed: HTTP {StatusCode} — retaining existing license", response.StatusCode);
                return;
            }

            // The body is read with the outer token, so the timeout does not limit reading a large
            // or slow body.
            string rawBlob = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            await PersistAndBroadcastAsync(rawBlob, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Graceful shutdown — propagate
            throw;
        }
        catch (Exception ex)
        {
            // Any other error: log and retain cached license (§9 failure contract)
            LogWarning("License refresh failed — retaining existing license. Error: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Redeems a one-time license key for an entitlement token.
    /// Sends a POST with the key and validates the returned token.
    /// </summary>
    /// <param name="token">The license key or signed entitlement token.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if redemption succeeded and entitlement was verified/persisted.</returns>
    public virtual async Task<bool> RedeemAsync(string token, CancellationToken cancellationToken)
    {
        // Returns before any network call, so an empty key never reaches the redeem endpoint.
        if (string.IsNullOrWhiteSpace(token))
        {
            LogWarning("RedeemAsync called with empty token — skipping");
            return false;
        }

        try
        {
            HttpClient client = _httpClientFactory.CreateClient();

            using CancellationTokenSource requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            requestCts.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));

            // Serialized as {"token": "..."}, with the property name taken from the variable.
            string jsonBody = JsonSerializer.Serialize(new { token });

            using StringContent content = new(jsonBody, Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync(_options.RedeemEndpointUrl, content, requestCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (requestCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                LogWarning("License redemption timed out after {TimeoutSeconds}s", _options.TimeoutSeconds);
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                LogWarning("License redemption failed: HTTP {StatusCode}", response.StatusCode);
                return false;
            }

            string rawBlob = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return await PersistAndBroadcastAsync(rawBlob, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogWarning("License redemption failed: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shared persist-verify-broadcast path used by both RefreshLicenseAsync and RedeemAsync.
    /// </summary>
    /// <param name="signedBlobJson">The raw JSON signed blob (Payload + Signature + PublicKey fields).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if the blob was verified, persisted, and broadcast.</returns>
    private async Task<bool> PersistAndBroadcastAsync(string signedBlobJson, CancellationToken cancellationToken)
    {
        // Deserialise the signed blob; ignore the remote-supplied PublicKey (§9 pinned key rule)
        LicenseFileDto? blob = JsonSerializer.Deserialize<LicenseFileDto>(signedBlobJson, JsonOptions);

        // The echoed PublicKey field is never read, so only the pinned key can approve a blob.
        if (blob is null || string.IsNullOrWhiteSpace(blob.Payload))
        {
            LogWarning("Signed license response was empty or invalid — retaining existing license");
            return false;
        }

        // Verify signature against the pinned public key
        LicenseEntitlement entitlement;
        try
        {
            // A missing signature becomes an empty byte array. Bad Base64 throws FormatException,
            // which is caught below and treated as a failed verification.
            byte[] signature = Convert.FromBase64String(blob.Signature ?? string.Empty);
            entitlement = _licenseVerifier.Verify(blob.Payload, signature, _pinnedPublicKey);
        }
        catch (Exception ex)
        {
            LogWarning("Signature verification failed: {Message} — retaining existing license", ex.Message);
            return false;
        }

        // Reject if entitlement is beyond the grace period
        DateTime utcNow = DateTime.UtcNow;
        // The blob is kept if either honoured check still passes. It is rejected only when both
        // fail.
        if (!entitlement.CompleteHonoured(utcNow) && !entitlement.LepHonoured(utcNow))
        {
            // Blob is valid but expired beyond grace — do NOT overwrite the cached license.
            // This is the offline graceful-degradation contract (§9).
            LogWarning("Signed license is expired beyond grace (ExpiresAt={ExpiresAt}) — retaining existing license", entitlement.ExpiresAt);
            return false;
        }

        // Persist the raw blob to ProgramData/license.json for offline use
        string licenseDir = Path.GetDirectoryName(_licenseFilePath)!;
        // Creates the data directory on first activation, so the write does not fail on a new
        // install.
        Directory.CreateDirectory(licenseDir);
        // The exact signed text is written unchanged, so the signature can be checked again
        // offline and customerId can be read back on the next refresh.
        await _fileWriter.WriteAllTextAsync(_licenseFilePath, signedBlobJson, cancellationToken).ConfigureAwait(false);

        // The broadcast happens only after the file has been written, so clients are never told
        // about a license that was not saved.
        LogInfo("License written: Tier={Tier}, ExpiresAt={ExpiresAt}", entitlement.Tier, entitlement.ExpiresAt);

        // Broadcast LicenseRefreshed to subscribed clients
        await _broadcaster.BroadcastLicenseRefreshedAsync(entitlement, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Reads the persisted license file (if present) and extracts the CustomerId claim from
    /// its payload so the next refresh attempt can identify the customer.
    /// Returns an empty string when no valid persisted license exists.
    /// </summary>
    /// <returns>The persisted customer id, or empty string when absent/unreadable.</returns>
    private string TryReadPersistedCustomerId()
    {
        // Checking for the file first keeps a new install out of the warning log below.
        if (!File.Exists(_licenseFilePath))
        {
            return string.Empty;
        }

        try
        {
            string rawBlob = File.ReadAllText(_licenseFilePath);
            LicenseFileDto? blob = JsonSerializer.Deserialize<LicenseFileDto>(rawBlob, JsonOptions);
            if (blob is null || string.IsNullOrWhiteSpace(blob.Payload))
            {
                return string.Empty;
            }

            using JsonDocument doc = JsonDocument.Parse(blob.Payload);
            // Reads customerId from the unverified payload JSON. A non-string value makes
            // GetString throw, and the catch then returns an empty string.
            return doc.RootElement.TryGetProperty("customerId", out JsonElement customerIdElement)
                ? customerIdElement.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (Exception ex)
        {
            LogWarning("Could not read persisted customerId from license file: {Message}", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Appends a <c>customer_id</c> query parameter to the configured base endpoint URL,
    /// preserving any existing query string. URL-encodes the value to be safe.
    /// </summary>
    /// <param name="baseUrl">The bare endpoint URL from configuration.</param>
    /// <param name="customerId">The customer identifier to attach (empty is allowed).</param>
    /// <returns>The URL with <c>customer_id</c> appended.</returns>
    private static string AppendCustomerIdQuery(string baseUrl, string customerId)
    {
        char separator = baseUrl.Contains('?') ? '&' : '?';
        return $"{baseUrl}{separator}customer_id={Uri.EscapeDataString(customerId)}";
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The timer and token source are created only in StartAsync, so both can still be null
        // here.
        _timer?.Dispose();
        _cts?.Dispose();
    }

    /// <summary>
    /// Signed license blob as persisted in license.json and returned by the License Provider.
    /// </summary>
    private sealed record LicenseFileDto(string? Payload, string? Signature, string? PublicKey);
}
