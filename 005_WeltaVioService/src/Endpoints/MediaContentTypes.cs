using Microsoft.AspNetCore.StaticFiles;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Content types for attachment bytes: the type recorded with the attachment when it is specific, else the
/// one its file name implies; and the types never served inline because a browser would run them.
/// </summary>
internal static class MediaContentTypes
{
    private const string OctetStream = "application/octet-stream";
    private static readonly FileExtensionContentTypeProvider Provider = CreateProvider();

    /// <summary>Markup and script-capable types: served inline on the app's origin they would be stored XSS.</summary>
    private static readonly HashSet<string> InlineRejected = new(StringComparer.OrdinalIgnoreCase)
    {
        "text/html", "application/xhtml+xml", "image/svg+xml", "text/xml", "application/xml",
        "text/javascript", "application/javascript", "application/x-javascript", "application/ecmascript",
        "application/x-shockwave-flash", "application/pdf", "text/xsl", "application/xslt+xml",
    };

    public static string Resolve(string? declaredMimeType, string? fileName)
    {
        var declared = declaredMimeType?.Split(';')[0].Trim();
        if (!string.IsNullOrEmpty(declared) && declared.Contains('/') && !declared.Equals(OctetStream, StringComparison.OrdinalIgnoreCase))
            return declared.ToLowerInvariant();
        return fileName is not null && Provider.TryGetContentType(fileName, out var byName) ? byName : OctetStream;
    }

    /// <summary>
    /// The type the web app receives: HEIC/HEIF arrive rasterised as JPEG, and QuickTime movies (H.264/HEVC
    /// in an ISO container) are labelled MP4 so browsers play them.
    /// </summary>
    public static string ResolveForWebApp(string? declaredMimeType, string? fileName)
    {
        var type = Resolve(declaredMimeType, fileName);
        if (IsHeic(type))
            return "image/jpeg";
        return type.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase) ? "video/mp4" : type;
    }

    public static bool IsHeic(string contentType)
        => contentType.Equals("image/heic", StringComparison.OrdinalIgnoreCase)
           || contentType.Equals("image/heif", StringComparison.OrdinalIgnoreCase)
           || contentType.Equals("image/heic-sequence", StringComparison.OrdinalIgnoreCase)
           || contentType.Equals("image/heif-sequence", StringComparison.OrdinalIgnoreCase);

    public static bool IsInertReject(string contentType) => InlineRejected.Contains(contentType);

    private static FileExtensionContentTypeProvider CreateProvider()
    {
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".heic"] = "image/heic";
        provider.Mappings[".heif"] = "image/heif";
        provider.Mappings[".caf"] = "audio/x-caf";
        provider.Mappings[".m4a"] = "audio/mp4";
        provider.Mappings[".amr"] = "audio/amr";
        provider.Mappings[".vcf"] = "text/vcard";
        return provider;
    }
}
