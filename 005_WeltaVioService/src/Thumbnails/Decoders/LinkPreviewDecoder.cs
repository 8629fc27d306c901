/*
 * Produces a link-preview thumbnail for a message. An image already extracted from the message's
 * rich-link payload is returned first. Only when that is absent, not an image or unreadable, and
 * link previews are enabled, does the decoder take the first http(s) URL in the message text and
 * fetch a preview image over the network. YouTube URLs go through the oEmbed endpoint for a
 * thumbnail URL; other pages are read in part and searched for an og:image meta tag, whose image
 * is then downloaded. In production, outbound requests share one static HttpClient whose connect
 * callback connects only to public addresses, and failures on the network path give null rather
 * than an exception, except cancellation by the caller.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.Service.Thumbnails.Decoders;

/// <summary>
/// Decodes a <see cref="ThumbnailKey.LinkPreview"/> thumbnail by scraping the
/// page's Open Graph image URL and downloading the image bytes.
/// </summary>
internal sealed class LinkPreviewDecoder : IThumbnailDecoder
{
    /// <summary>
    /// Used both as the HttpClient timeout and as the per-call limit on reading response bodies, in
    /// seconds.
    /// </summary>
    private const int DownloadTimeoutSeconds = 10;
    /// <summary>
    /// Upper bound on HTML bytes kept for og:image scanning; only the start of a page is scanned,
    /// so a tag beyond this point is not found.
    /// </summary>
    private const int MaxHtmlReadBytes = 98304;

    /// <summary>
    /// Matches an http or https URL, ending at whitespace, a quote or an angle bracket.
    /// </summary>
    private static readonly Regex HttpUrlRegex = new(
        @"https?://[^\s""'<>]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex YoutubeUrlRegex = new(
        @"^https?://(?:(?:www\.|m\.)?youtube\.com|youtu\.be)/",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Order property/name then content; the double-quoted form fills group 1 and the single-quoted
    /// form fills group 2.
    /// </summary>
    private static readonly Regex OgImageRegex = new(
        @"<meta\b[^>]*\b(?:property|name)=""og:image""[^>]*\bcontent=""([^""]*)""|<meta\b[^>]*\b(?:property|name)='og:image'[^>]*\bcontent='([^']*)'",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Same tag with content before property/name, tried only when the first pattern finds nothing;
    /// groups follow the same quote split.
    /// </summary>
    private static readonly Regex OgImageAltRegex = new(
        @"<meta\b[^>]*\bcontent=""([^""]*)""[^>]*\b(?:property|name)=""og:image""|<meta\b[^>]*\bcontent='([^']*)'[^>]*\b(?:property|name)='og:image'",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Static and shared by all instances, since every network helper in the class is static.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    // Test seam: when set, supplies the HttpClient used by all static helpers in place of the production
    // singleton. Kept internal so tests can drive the decoder without making live outbound calls.
    internal static HttpClient? TestHttpClientOverride { get; set; }

    private static HttpClient ActiveHttp => TestHttpClientOverride ?? Http;

    /// <summary>
    /// The static field calls this with no handler, so production traffic goes through the
    /// SocketsHttpHandler with the public-address connect callback.
    /// </summary>
    private static HttpClient CreateHttpClient(HttpMessageHandler? handler = null)
    {
        // At most five redirects are followed automatically.
        var effective = handler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            ConnectCallback = ConnectToPublicAddressAsync
        };
        var client = new HttpClient(effective)
        {
            Timeout = TimeSpan.FromSeconds(DownloadTimeoutSeconds)
        };
        // A mobile Safari user agent is sent with every request from this client.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Mobile/15E148 Safari/604.1");
        return client;
    }

    // Every connection, including those opened for redirects, is resolved here and only made to
    // publicly routable addresses.
    private static async ValueTask<Stream> ConnectToPublicAddressAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        // Every DNS result is filtered, so a host resolving to one private and one public address
        // is reached only through the public one.
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        var allowed = addresses.Where(IsPublicAddress).ToArray();
        if (allowed.Length == 0)
            throw new HttpRequestException($"No publicly routable address for host {host}");

        // Created without an address family, so the socket is dual-mode and can try both IPv4 and
        // IPv6 entries of the filtered list.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // Tries the allowed addresses in turn on the requested port; the stream takes
            // ownership of the socket so disposing it closes the connection.
            await socket.ConnectAsync(allowed, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // Disposed here only on failure, since on success the NetworkStream owns it.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false for anything that is not a public unicast address; any address family other
    /// than IPv4 or IPv6 is rejected.
    /// </summary>
    private static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return false;

        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                     || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                     || (b[0] == 169 && b[1] == 254)
                     || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                     || (b[0] == 192 && b[1] == 168));
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // The IPv6 loopback was already rejected above; this rejects the unspecified address
            // and the link-local, site-local, multicast and unique-local ranges.
            return !(address.Equals(IPAddress.IPv6Any) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                     || address.IsIPv6Multicast || address.IsIPv6UniqueLocal);
        }
        return false;
    }

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ServiceConfiguration _serviceConfig;
    private readonly Microsoft.Extensions.Logging.ILogger<LinkPreviewDecoder> _logger;

    public LinkPreviewDecoder(
        IServiceScopeFactory scopeFactory,
        ServiceConfiguration serviceConfig,
        Microsoft.Extensions.Logging.ILogger<LinkPreviewDecoder> logger)
    {
        _scopeFactory = scopeFactory;
        _serviceConfig = serviceConfig;
        _logger = logger;
    }

    public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.LinkPreview;

    /// <summary>
    /// Returns image bytes in whatever format the source holds or serves, with no resize or
    /// re-encode; null means no preview could be produced.
    /// </summary>
    public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
    {
        if (request.Key is not ThumbnailKey.LinkPreview lpKey)
            return null;

        _logger.LogInformation("LinkPreviewDecoder: decoding message {MessageId}", lpKey.MessageId);

        string? content;
        string? pluginPayloadPath;
        // The scope lives only for the two repository reads and is disposed before any file or
        // network work.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            // Seeded with the request's Udid before any service is resolved from the scope.
            DecoderScopeContext.Seed(scope, request.Udid);
            var repo = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
            var message = await repo.GetByGuidAsync(lpKey.MessageId).ConfigureAwait(false);
            content = message?.Content;

            // If the rich-link payload carried its own thumbnail image, it was extracted to an on-disk
            // attachment file. Return it directly before any live-scrape or og:image network path.
            pluginPayloadPath = await repo.GetPluginPayloadAttachmentPathAsync(lpKey.MessageId, cancellationToken).ConfigureAwait(false);
        }

        // The header sniff keeps a non-image payload from being returned; when it fails, or the
        // read below throws, control falls through to the network path.
        if (pluginPayloadPath != null && File.Exists(pluginPayloadPath) && IsImageFile(pluginPayloadPath))
        {
            _logger.LogInformation("LinkPreviewDecoder: pluginPayload hit for {MessageId} → {Path}", lpKey.MessageId, pluginPayloadPath);
            try
            {
                var payloadBytes = await File.ReadAllBytesAsync(pluginPayloadPath, cancellationToken).ConfigureAwait(false);
                return payloadBytes;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Read errors are logged and not rethrown, so the live scrape is still tried.
                _logger.LogWarning(ex, "LinkPreviewDecoder: pluginPayload read failed for {MessageId}", lpKey.MessageId);
            }
        }
        else
        {
            _logger.LogInformation("LinkPreviewDecoder: no pluginPayload for {MessageId} (path={Path}, exists={Exists})", lpKey.MessageId, pluginPayloadPath ?? "<null>", pluginPayloadPath is not null && File.Exists(pluginPayloadPath));
        }

        // Outbound scrape/og:image/YouTube-oEmbed below is the ONLY part that does network access.
        if (!_serviceConfig.EnableLinkPreviews)
        {
            _logger.LogInformation("LinkPreviewDecoder: outbound HTTP disabled (EnableLinkPreviews=false) — skipping live-page fetch for {MessageId}", lpKey.MessageId);
            return null;
        }

        // The message text is the only URL source; a message with no text ends the decode even
        // when previews are enabled.
        if (string.IsNullOrWhiteSpace(content))
        {
            _logger.LogInformation("LinkPreviewDecoder: no content for {MessageId} — cannot scrape", lpKey.MessageId);
            return null;
        }

        var urlMatch = HttpUrlRegex.Match(content);
        if (!urlMatch.Success)
        {
            _logger.LogInformation("LinkPreviewDecoder: no URL in content for {MessageId}", lpKey.MessageId);
            return null;
        }

        // Only the first URL in the message is used, even when the text holds several.
        var pageUrl = urlMatch.Value;
        _logger.LogInformation("LinkPreviewDecoder: scraping {Url} for {MessageId}", pageUrl, lpKey.MessageId);

        // YouTube pages are resolved through oEmbed instead of HTML scraping.
        var imageUrl = YoutubeUrlRegex.IsMatch(pageUrl)
            ? await FetchYouTubeThumbnailAsync(pageUrl, cancellationToken).ConfigureAwait(false)
            : await FetchOgImageUrlAsync(pageUrl, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            _logger.LogInformation("LinkPreviewDecoder: no og:image found at {Url} for {MessageId}", pageUrl, lpKey.MessageId);
            return null;
        }

        _logger.LogInformation("LinkPreviewDecoder: og:image = {ImageUrl} for {MessageId}", imageUrl, lpKey.MessageId);
        // The image URL comes from the remote page, and its download uses the same client and
        // connect filter as the page fetch.
        var bytes = await DownloadImageAsync(imageUrl, cancellationToken).ConfigureAwait(false);
        if (bytes is null)
        {
            _logger.LogInformation("LinkPreviewDecoder: og:image download failed for {MessageId} from {ImageUrl}", lpKey.MessageId, imageUrl);
        }
        else
        {
            _logger.LogInformation("LinkPreviewDecoder: og:image downloaded {Bytes} bytes for {MessageId}", bytes.Length, lpKey.MessageId);
        }
        return bytes;
    }

    private static async Task<byte[]?> DownloadImageAsync(string url, CancellationToken ct)
    {
        try
        {
            // Headers are read first so a non-image response is dropped before its body is read.
            // The client timeout ends once headers arrive, so the body read is bounded by the same limit here.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(DownloadTimeoutSeconds));
            using var response = await ActiveHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;

            // A missing Content-Type counts as empty and so is not treated as an image.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;

            return await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Returns an absolute og:image URL, or null when the request fails, the response is not HTML,
    /// or no tag is found.
    /// </summary>
    private static async Task<string?> FetchOgImageUrlAsync(string pageUrl, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, pageUrl);
            // As for the image, the client timeout ends at the headers, so the page read gets the same limit.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(DownloadTimeoutSeconds));
            using var resp = await ActiveHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            var mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // Contains rather than equals, so both text/html and application/xhtml+xml pass.
            if (!mediaType.Contains("html", StringComparison.OrdinalIgnoreCase)) return null;

            using var stream = await resp.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var limited = new MemoryStream(MaxHtmlReadBytes);
            var buf = new byte[8192];
            int read;

            // The cap is checked before each read, so the kept bytes can exceed MaxHtmlReadBytes
            // by up to one 8192-byte buffer; the loop also ends at end of stream.
            while (limited.Length < MaxHtmlReadBytes &&
                   (read = await stream.ReadAsync(buf, timeout.Token).ConfigureAwait(false)) > 0)
            {
                limited.Write(buf, 0, read);
            }

            // Decoded as UTF-8 regardless of any charset the server declares.
            var html = Encoding.UTF8.GetString(limited.ToArray());
            var ogImage = ExtractOgImage(html);
            var baseUri = resp.RequestMessage?.RequestUri ?? new Uri(pageUrl);
            return ogImage != null && Uri.TryCreate(baseUri, ogImage, out var resolved) ? resolved.AbsoluteUri : ogImage;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Asks YouTube's oEmbed endpoint for JSON and returns its thumbnail_url, or null when the call
    /// fails or the field is absent.
    /// </summary>
    private static async Task<string?> FetchYouTubeThumbnailAsync(string pageUrl, CancellationToken ct)
    {
        try
        {
            // The page URL is escaped so its own query string stays inside the url parameter.
            var oembedUrl = $"https://www.youtube.com/oembed?url={Uri.EscapeDataString(pageUrl)}&format=json";
            using var resp = await ActiveHttp.GetAsync(oembedUrl, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            return doc.RootElement.TryGetProperty("thumbnail_url", out var thumb) ? thumb.GetString() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// The value is HTML-decoded, so &amp;amp; inside a URL becomes &amp;.
    /// </summary>
    private static string? ExtractOgImage(string html)
    {
        var m = OgImageRegex.Match(html);
        if (m.Success)
            return WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

        m = OgImageAltRegex.Match(html);
        if (m.Success)
            return WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

        return null;
    }

    // Local-file header sniff for the extracted pluginPayload attachment. jpg/png/gif/RIFF.
    private static bool IsImageFile(string path)
    {
        // Opening or reading errors give false, so a vanished or locked file falls through to the
        // network path.
        try
        {
            // Four bytes cover every signature checked; a file shorter than two bytes is never
            // treated as an image.
            Span<byte> header = stackalloc byte[4];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            int read = fs.Read(header);
            if (read < 2) return false;
            // JPEG: FF D8
            if (header[0] == 0xFF && header[1] == 0xD8) return true;
            // PNG: 89 50 4E 47
            if (read >= 4 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) return true;
            // GIF: 47 49 46 (GIF89a / GIF87a)
            if (read >= 3 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46) return true;
            // WEBP: RIFF container
            if (read >= 4 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46) return true;
            return false;
        }
        catch { return false; }
    }
}
