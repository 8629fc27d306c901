using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WeltaVio.Service.Auth;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Hosts the packaged SPA build of the front end so it can run in a browser.
/// Every SPA route is anonymous, and the SPA-shell fallback only applies to
/// paths under <c>/app-assets</c>.
/// </summary>
/// <remarks>
/// <para>
/// Asset resolution: the packaged <c>webapp/</c> folder beside the executable
/// is preferred. When that folder is not present, resolution falls back to a
/// <c>webapp</c> directory under the content root.
/// </para>
/// <para>
/// Only <c>index.html</c> is rewritten (to inject the bootstrap token and the
/// import map CSP hash); every other asset is returned verbatim.
/// </para>
/// </remarks>
public static class SpaHostEndpoints
{
    /// <summary>Placeholder substituted with the per-launch bootstrap token.</summary>
    public const string BootstrapTokenPlaceholder = "__WELTAVIO_BOOTSTRAP_TOKEN__";

    /// <summary>
    /// Placeholder in the SPA shell's <c>Content-Security-Policy</c> that the
    /// server swaps for the SHA-256 source expression of the shell's import map
    /// content, so the CSP allowlists exactly that inline script element. The
    /// surrounding single quotes are part of the placeholder so the replacement
    /// drops in as a complete CSP source keyword.
    /// </summary>
    public const string ImportMapCspHashPlaceholder = "'__WELTAVIO_IMPORTMAP_CSP_HASH__'";

    /// <summary>
    /// Folder name of the SPA assets, sitting in the same directory as the
    /// executable.
    /// </summary>
    public const string AssetFolderName = "webapp";

    /// <summary>URL base the SPA is served from; keeps asset paths off the API namespace.</summary>
    public const string UrlBasePath = "app-assets";

    private const string IndexFileName = "index.html";

    /// <summary>
    /// Fallback configuration label used only when the running assembly
    /// carries no <see cref="System.Reflection.AssemblyConfigurationAttribute"/>.
    /// </summary>
    private const string DefaultConfigurationName = "Release";

    /// <summary>
    /// Cache hint applied to every asset file this host serves.
    /// </summary>
    internal const string AssetCacheControl = "no-cache";

    /// <summary>
    /// Adds the anonymous SPA routes. When no asset directory can be resolved,
    /// no routes are mapped.
    /// </summary>
    public static WebApplication MapSpaHostEndpoints(this WebApplication app)
    {
        var assetRoot = ResolveAssetRoot(app.Environment.ContentRootPath);

        // Make non-bundled / stale serving incidents self-diagnosing: log exactly
        // which asset directory this process resolved and when it was built.
        LogServedSpaProvenance(assetRoot);

        if (assetRoot is null)
        {
            return app;
        }

        app.MapGet("/", () => Results.Redirect("/app-assets/", permanent: false, preserveMethod: false))
           .WithName("SpaRootRedirect")
           .AllowAnonymous();

        app.MapGet("/index.html", () => Results.Redirect("/app-assets/", permanent: false, preserveMethod: false))
           .WithName("SpaIndexRedirect")
           .AllowAnonymous();

        app.MapGet("/app-assets/", (ScopedWebTokenManager webTokenManager) => ServeIndex(assetRoot, webTokenManager))
           .WithName("SpaIndex")
           .AllowAnonymous();

        app.MapGet("/app-assets/index.html", (ScopedWebTokenManager webTokenManager) => ServeIndex(assetRoot, webTokenManager))
           .WithName("SpaIndexExplicit")
           .AllowAnonymous();

        app.MapGet("/app-assets/{**assetPath}", (string assetPath, ScopedWebTokenManager webTokenManager) => ServeAssetOrSpaFallback(assetRoot, assetPath, webTokenManager))
           .WithName("SpaAsset")
           .AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Resolves the directory holding the SPA assets, preferring the packaged
    /// <c>webapp/</c> folder beside the executable and falling back to the
    /// content root. Returns <see langword="null"/> when neither exists,
    /// in which case the SPA routes are simply not mapped.
    /// </summary>
    internal static string? ResolveAssetRoot(string contentRootPath)
    {
        // Check the AppContext base directory first so the resolved directory
        // follows the binary location rather than the working directory.
        var packaged = Path.Combine(AppContext.BaseDirectory, AssetFolderName);
        if (Directory.Exists(packaged))
        {
            return packaged;
        }

        var development = Path.Combine(contentRootPath, AssetFolderName);
        return Directory.Exists(development) ? development : null;
    }

    /// <summary>
    /// The configuration label of the running build, stamped at compile time as
    /// <see cref="System.Reflection.AssemblyConfigurationAttribute"/>.
    /// </summary>
    private static string BuildConfiguration
        => typeof(SpaHostEndpoints).Assembly
               .GetCustomAttribute<System.Reflection.AssemblyConfigurationAttribute>()?.Configuration
           ?? DefaultConfigurationName;

    /// <summary>
    /// Full path of the running backend assembly; its last-write stamp is the
    /// binary's own build time. <see langword="null"/> when the assembly has no
    /// on-disk location.
    /// </summary>
    private static string? CurrentAssemblyPath
    {
        get
        {
            var location = typeof(SpaHostEndpoints).Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : location;
        }
    }

    private static string DescribeLastWrite(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "unknown";
        }

        try
        {
            return File.Exists(path)
                ? File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
                : "unknown";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Emits one line naming the asset directory and the assembly and index
    /// timestamps this process resolved, so a stale-serving incident is visible
    /// in the backend log rather than a silent HTTP 200.
    /// </summary>
    internal static void LogServedSpaProvenance(string? assetRoot)
    {
        if (assetRoot is null)
        {
            Serilog.Log.Information(
                "SPA host: NO packaged assets found (probed '{BesideAssembly:l}') — SPA routes NOT mapped; {Configuration:l} build, assembly {AssemblyWritten:l}",
                Path.Combine(AppContext.BaseDirectory, AssetFolderName),
                BuildConfiguration,
                DescribeLastWrite(CurrentAssemblyPath));
            return;
        }

        Serilog.Log.Information(
            "SPA host: serving from '{AssetRoot:l}' ({Configuration:l} build, assembly {AssemblyWritten:l}, index {IndexWritten:l})",
            assetRoot,
            BuildConfiguration,
            DescribeLastWrite(CurrentAssemblyPath),
            DescribeLastWrite(Path.Combine(assetRoot, IndexFileName)));
    }

    internal static IResult ServeAsset(string assetRoot, string assetPath)
    {
        if (!TryResolveExistingAsset(assetRoot, assetPath, out var candidate))
        {
            return Results.NotFound();
        }

        return ServeAssetFile(candidate);
    }

    private static IResult ServeAssetFile(string candidate)
    {
        return new CacheControlFileResult(candidate, SpaAssetContentTypes.Resolve(candidate), AssetCacheControl);
    }

    internal static IResult ServeAssetOrSpaFallback(string assetRoot, string assetPath, ScopedWebTokenManager webTokenManager)
    {
        if (TryResolveExistingAsset(assetRoot, assetPath, out var candidate))
        {
            return ServeAssetFile(candidate);
        }

        var hasExtension = !string.IsNullOrEmpty(Path.GetExtension(assetPath));
        if (!hasExtension)
        {
            return ServeIndex(assetRoot, webTokenManager);
        }

        // A concrete file path that does not exist must NOT fall back to the
        // SPA shell. Browsers request an actual asset (module script,
        // stylesheet, module preload, font), and serving the shell for a
        // missing asset would produce an HTML body with a 200 status that the
        // module / preload fetch rejects. Only requests without an extension
        // reach the shell.
        return Results.NotFound();
    }

    private static bool TryResolveExistingAsset(string assetRoot, string assetPath, out string candidate)
    {
        candidate = string.Empty;
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return false;
        }

        var normalisedRoot = Path.GetFullPath(assetRoot);
        var resolved = Path.GetFullPath(Path.Combine(normalisedRoot, assetPath));
        var rootSep = normalisedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalisedRoot
            : normalisedRoot + Path.DirectorySeparatorChar;

        if (!resolved.StartsWith(rootSep, StringComparison.Ordinal) || !File.Exists(resolved))
        {
            return false;
        }

        candidate = resolved;
        return true;
    }

    internal static IResult ServeIndex(string assetRoot, ScopedWebTokenManager webTokenManager)
    {
        var indexPath = Path.Combine(assetRoot, IndexFileName);
        if (!File.Exists(indexPath))
        {
            return Results.NotFound();
        }

        var html = File.ReadAllText(indexPath, System.Text.Encoding.UTF8);
        var injected = html.Replace(
            BootstrapTokenPlaceholder,
            webTokenManager.CurrentToken,
            StringComparison.Ordinal);
        injected = InjectImportMapCspHash(injected);

        // The shell embeds the bootstrap token and carries no per-build hash in
        // its own URL (it is served at /app-assets/), so a stale cached copy would
        // resurrect a dead token. Force a fresh fetch on every navigation.
        return new CacheControlContentResult(
            injected,
            "text/html",
            System.Text.Encoding.UTF8,
            "no-store");
    }

    // Regex over the <script type="importmap">…</script> block, allowing
    // whitespace inside the tag, ignoring case, and capturing the body up to
    // </script>.
    private static readonly System.Text.RegularExpressions.Regex ImportMapScriptRegex = new(
        pattern: "<script\\s+type=[\"']importmap[\"']\\s*>(?<content>\\s*\\{.*?)</script>",
        options: System.Text.RegularExpressions.RegexOptions.IgnoreCase
                 | System.Text.RegularExpressions.RegexOptions.Compiled
                 | System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// Replaces <see cref="ImportMapCspHashPlaceholder"/> with the CSP source
    /// expression for the SPA shell's import map: <c>'sha256-&lt;base64&gt;'</c>,
    /// where the digest is the SHA-256 of the import map content's UTF-8 bytes
    /// (with CRLF normalised to LF). When the shell carries no parseable import
    /// map the placeholder is cleared.
    /// </summary>
    internal static string InjectImportMapCspHash(string html)
    {
        if (!html.Contains(ImportMapCspHashPlaceholder, StringComparison.Ordinal))
        {
            return html;
        }

        var match = ImportMapScriptRegex.Match(html);
        var importMapSource = match.Success ? match.Groups["content"].Value : string.Empty;
        if (string.IsNullOrEmpty(importMapSource))
        {
            // The shell has no import map, so the CSP must not carry a source
            // expression for one. Blank the placeholder.
            return html.Replace(ImportMapCspHashPlaceholder, string.Empty, StringComparison.Ordinal);
        }

        // Normalise CRLF to LF before hashing so the digest does not depend on
        // the line endings of the checkout the shell was built from.
        var normalised = importMapSource.Replace("\r\n", "\n");

        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalised));
        var cspSource = "'sha256-" + Convert.ToBase64String(digest) + "'";
        return html.Replace(ImportMapCspHashPlaceholder, cspSource, StringComparison.Ordinal);
    }

    /// <summary>
    /// A physical file result with a <c>Cache-Control</c> policy applied.
    /// </summary>
    private sealed class CacheControlFileResult : IResult
    {
        private readonly string physicalPath;
        private readonly string contentType;
        private readonly string cacheControl;

        public CacheControlFileResult(string path, string contentType, string cacheControl)
        {
            physicalPath = path;
            this.contentType = contentType;
            this.cacheControl = cacheControl;
        }

        public async Task ExecuteAsync(HttpContext httpContext)
        {
            ArgumentNullException.ThrowIfNull(httpContext);
            httpContext.Response.Headers.CacheControl = cacheControl;
            await Results.File(path: physicalPath, contentType: contentType).ExecuteAsync(httpContext).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the rendered <paramref name="content"/> with the supplied
    /// content-type and encoding and a <c>Cache-Control</c> policy applied.
    /// Exposes the content, content type and cache policy as read-only
    /// properties.
    /// </summary>
    internal sealed class CacheControlContentResult : IResult
    {
        private readonly System.Text.Encoding encoding;

        public CacheControlContentResult(string content, string contentType, System.Text.Encoding encoding, string cacheControl)
        {
            ResponseContent = content;
            this.ContentType = contentType;
            this.encoding = encoding;
            CacheControl = cacheControl;
        }

        public string ResponseContent { get; }

        public string ContentType { get; }

        public string CacheControl { get; }

        public async Task ExecuteAsync(HttpContext httpContext)
        {
            ArgumentNullException.ThrowIfNull(httpContext);
            httpContext.Response.Headers.CacheControl = CacheControl;
            await Results.Content(ResponseContent, ContentType, encoding).ExecuteAsync(httpContext).ConfigureAwait(false);
        }
    }
}
