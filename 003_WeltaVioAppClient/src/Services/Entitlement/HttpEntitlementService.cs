/*
 * Keeps a lock-guarded entitlement snapshot on the client and refreshes it from the server.
 * RefreshAsync first resolves the monthly payment link, at most once unless that fetch throws. It
 * then sends the snapshot request through UnauthorizedRetryLadder, with BuildRequest as the
 * request factory. Only a parsed response with Success set replaces the snapshot, and Changed
 * fires when the compared fields differ. Every property reads the snapshot under _gate, so before
 * the first successful refresh callers see the Free-tier default with SnapshotLoaded false.
 * Older-message counts and previews bypass the snapshot, go straight to the read client, and fall
 * back to empty results on failure.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using WeltaVio.Core.Constants;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services.Entitlement;

/// <summary>
/// Real <see cref="IEntitlementService"/> (#1507): refreshes a cached snapshot
/// from the server's entitlements endpoint, sending through the
/// <see cref="UnauthorizedRetryLadder"/>. A failed read keeps the last snapshot — a
/// paid user losing connectivity must not be silently lowered to Free — so only a
/// never-loaded snapshot reads as the Free-tier <see cref="FreeDefault"/>.
/// </summary>
internal sealed class HttpEntitlementService : IEntitlementService
{
    /// <summary>
    /// Shared by both deserializations. Case-insensitive matching lets camelCase JSON bind to the
    /// PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly HttpClient _httpClient;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly WebServiceClient _readClient;
    private readonly IActiveDeviceProvider _activeDevice;
    private bool _paymentLinkFetched;
    private bool _snapshotLoaded;
    /// <summary>
    /// Guards _snapshot, _snapshotLoaded, _paymentLinkFetched and _paymentLinkCompleteMonthly.
    /// RefreshAsync writes these while the getters may read them from other callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts as FreeDefault, whose Success is true, so reads before any refresh get complete
    /// Free-tier values. _snapshotLoaded stays false until a server response replaces this
    /// snapshot.
    /// </summary>
    private GetEntitlementResponse _snapshot = FreeDefault();
    private string _paymentLinkCompleteMonthly = string.Empty;

    internal HttpEntitlementService(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        WebServiceClient readClient,
        IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The optional delay is handed straight to the ladder; this class never waits on it
        // itself.
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _readClient = readClient ?? throw new ArgumentNullException(nameof(readClient));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    public event Action? Changed;

    public SubscriptionTier Tier
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.ActiveSubscription;
            }
        }
    }

    public BillingCadence Cadence
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.Cadence;
            }
        }
    }

    public int MessageWindowDays
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.MessageWindowDays;
            }
        }
    }

    public int ExportWindowDays
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.ExportWindowDays;
            }
        }
    }

    public bool FullHistoryEnabled
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.FullHistoryEnabled;
            }
        }
    }

    public bool RedactionEnabled
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.RedactionEnabled;
            }
        }
    }

    public bool LepUnlocked
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.LepUnlocked;
            }
        }
    }

    public bool IsFree => Tier == SubscriptionTier.Free;

    public bool BillingNeedsAttention
    {
        get
        {
            lock (_gate)
            {
                return _snapshot.BillingNeedsAttention;
            }
        }
    }

    public string BillingPortalUrl => WeltavioUrls.Resolve().Portal;

    public bool SnapshotLoaded
    {
        get
        {
            lock (_gate)
            {
                return _snapshotLoaded;
            }
        }
    }

    /// <summary>
    /// Each case reads one property, and each read takes the lock separately. SearchOlder shares
    /// the FullHistoryEnabled flag, and any other feature reads as off.
    /// </summary>
    public bool IsFeatureEnabled(WebFeature feature) => feature switch
    {
        WebFeature.Redaction => RedactionEnabled,
        WebFeature.FullHistory => FullHistoryEnabled,
        WebFeature.SearchOlder => FullHistoryEnabled,
        WebFeature.LegalExportPack => LepUnlocked,
        _ => false,
    };

    public string SubscriptionUrl => WeltavioUrls.Resolve().Pricing;

    public string CheckoutUrl
    {
        get
        {
            string completeMonthly;
            string scheme;
            // Both values are copied inside one lock so the link and the scheme come from the same
            // state. The builder then runs after the lock is released.
            lock (_gate)
            {
                completeMonthly = _paymentLinkCompleteMonthly;
                scheme = _snapshot.ActivationScheme;
            }

            return CheckoutUrlBuilder.Build(completeMonthly, scheme, SubscriptionUrl);
        }
    }

    /// <summary>
    /// Always null; this class reads no trial data from the snapshot.
    /// </summary>
    public int? TrialDaysRemaining => null;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the snapshot fetch. Its own failures are swallowed, but a caller
        // cancellation propagates from here and skips the snapshot fetch.
        await RefreshPaymentLinkAsync(cancellationToken).ConfigureAwait(false);

        var response = await FetchSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // A non-success status, a JSON null body, or Success false all return here, leaving the
        // previous snapshot and SnapshotLoaded unchanged.
        if (response is null || !response.Success)
        {
            return;
        }

        bool changed;
        lock (_gate)
        {
            // Compares before overwriting. The response replaces the snapshot even when equal, so
            // a field SnapshotEquals ignores, such as ActivationScheme, still updates but raises
            // no event.
            changed = !SnapshotEquals(_snapshot, response);
            _snapshot = response;
            _snapshotLoaded = true;
        }

        if (changed)
        {
            // Raised after the lock is released, so handlers that read the properties do not run
            // while _gate is held.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Resolves the deployed <c>web-ui</c> Stripe Payment Link (issue #1552) once per
    /// client lifetime. A failure clears <see cref="_paymentLinkFetched"/> so the next
    /// refresh retries; a caller-cancelled read propagates the cancellation.
    /// </summary>
    private async Task RefreshPaymentLinkAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_paymentLinkFetched)
            {
                return;
            }

            // Claimed before the await, so a concurrent refresh returns early instead of fetching
            // a second time.
            _paymentLinkFetched = true;
        }

        try
        {
            var body = await _httpClient.GetStringAsync(
                WeltavioUrls.Resolve().PaymentLinksEndpoint,
                cancellationToken).ConfigureAwait(false);

            var payload = JsonSerializer.Deserialize<PaymentLinksResponse>(body, DeserializeOptions);
            // A missing or blank CompleteMonthly keeps the current link, which starts empty. The
            // flag stays set, so the link is not fetched again.
            if (!string.IsNullOrWhiteSpace(payload?.CompleteMonthly))
            {
                lock (_gate)
                {
                    _paymentLinkCompleteMonthly = payload!.CompleteMonthly!;
                }
            }
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter catches everything except an OperationCanceledException thrown while the
            // caller's token is cancelled. An HttpClient timeout, with the caller's token still
            // uncancelled, is caught here and retried on the next refresh. A propagated caller
            // cancellation leaves the flag set.
            lock (_gate)
            {
                _paymentLinkFetched = false;
            }
        }
    }

    /// <summary>
    /// Counts the messages hidden by the tier window for the locked divider, through
    /// the <see cref="WebServiceClient"/> read seam.
    /// </summary>
    public async Task<OlderMessagesTally> CountOlderMessagesAsync(
        string chatId,
        DateTime cutoff,
        CancellationToken cancellationToken = default)
    {
        var response = await _readClient.CountOlderMessagesAsync(chatId, cutoff, cancellationToken)
            .ConfigureAwait(false);

        // On failure the tally is a count of 0 with a null oldest hidden date.
        return response.Success
            ? new OlderMessagesTally(response.Count, response.OldestHiddenDate)
            : new OlderMessagesTally(0, null);
    }

    public async Task<OlderMessagesPreview> SearchOlderMessagesPreviewAsync(
        string chatId,
        string searchTerm,
        DateTime cutoff,
        int maxPreview = 5,
        CancellationToken cancellationToken = default)
    {
        var response = await _readClient.SearchOlderMessagesPreviewAsync(
            chatId, searchTerm, cutoff, maxPreview, cancellationToken).ConfigureAwait(false);

        // On failure the result is a hidden count of 0 with an empty preview list.
        return response.Success
            ? new OlderMessagesPreview(response.TotalHiddenCount, response.Previews)
            : new OlderMessagesPreview(0, Array.Empty<OlderMessagePreview>());
    }

    /// <summary>
    /// Fetches the snapshot, rebuilding the request on the 401 retry so the retried
    /// attempt carries the rotated rt/XSRF cookies.
    /// </summary>
    private async Task<GetEntitlementResponse?> FetchSnapshotAsync(CancellationToken cancellationToken)
    {
        // BuildRequest is passed as a factory because an HttpRequestMessage cannot be sent twice.
        // The final response is disposed when this method returns.
        using var response = await _ladder.SendAsync(BuildRequest, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Returns null for a JSON null body. Malformed JSON throws JsonException, which passes
        // through RefreshAsync uncaught.
        return JsonSerializer.Deserialize<GetEntitlementResponse>(json, DeserializeOptions);
    }

    private HttpRequestMessage BuildRequest()
    {
        // Relative path, resolved against the HttpClient's BaseAddress.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/entitlements/current");

        // Read each time a request is built, so every attempt carries the store's token at that
        // moment. A blank token sends no Authorization header.
        var token = _tokenStore.CurrentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // The active device travels explicitly in the routing (udid) header.
        var udid = _activeDevice.CurrentUdid;
        // A blank udid sends no routing header at all, rather than an empty one.
        if (!string.IsNullOrWhiteSpace(udid))
        {
            request.Headers.Add("X-Device-Udid", udid);
        }

        return request;
    }

    /// <summary>Free-tier default until the first successful snapshot (the UI must never surprise-unlock full history).</summary>
    private static GetEntitlementResponse FreeDefault() => new()
    {
        Success = true,
        ActiveSubscription = SubscriptionTier.Free,
        Cadence = BillingCadence.Monthly,
        FullHistoryEnabled = false,
        RedactionEnabled = false,
        MessageWindowDays = 90,
        ExportWindowDays = 30,
        LepUnlocked = false,
    };

    /// <summary>
    /// Compares eight fields; ActivationScheme and Success are not compared.
    /// </summary>
    private static bool SnapshotEquals(GetEntitlementResponse left, GetEntitlementResponse right) =>
        left.ActiveSubscription == right.ActiveSubscription
        && left.Cadence == right.Cadence
        && left.FullHistoryEnabled == right.FullHistoryEnabled
        && left.RedactionEnabled == right.RedactionEnabled
        && left.MessageWindowDays == right.MessageWindowDays
        && left.ExportWindowDays == right.ExportWindowDays
        && left.LepUnlocked == right.LepUnlocked
        && left.BillingNeedsAttention == right.BillingNeedsAttention;

    /// <summary>Wire shape of the payment-links endpoint (the deployed <c>web-ui</c> Stripe Payment Links).</summary>
    private sealed class PaymentLinksResponse
    {
        /// <summary>
        /// Stays null when the JSON has no CompleteMonthly property, which the check in
        /// RefreshPaymentLinkAsync treats like a blank value.
        /// </summary>
        public string? CompleteMonthly { get; set; }
    }
}
