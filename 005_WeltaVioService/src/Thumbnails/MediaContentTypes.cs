using Microsoft.AspNetCore.StaticFiles;

namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Content types for serving attachment files: the declared MIME type when it is a well-formed
/// type/subtype, else the one the file name's extension maps to (with the iOS media types the
/// framework's table lacks), else application/octet-stream.
/// </summary>
public static class MediaContentTypes
{
    private const string Fallback = "application/octet-stream";

    private static readonly FileExtensionContentTypeProvider Extensions = CreateProvider();

    /// <summary>Types that run script or render markup in the viewer's origin when served inline.</summary>
    private static readonly HashSet<string> InertReject = new(StringComparer.OrdinalIgnoreCase)
    {
        "text/html", "application/xhtml+xml", "image/svg+xml", "text/xml", "application/xml",
        "text/javascript", "application/javascript", "application/x-javascript", "application/ecmascript",
        "text/ecmascript", "application/x-shockwave-flash", "text/xsl", "application/xslt+xml",
    };

    /// <summary>Aliases browsers do not accept, mapped to the type they play or show.</summary>
    private static readonly Dictionary<string, string> WebAppAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpg"] = "image/jpeg",
        ["image/pjpeg"] = "image/jpeg",
        ["audio/x-m4a"] = "audio/mp4",
        ["audio/m4a"] = "audio/mp4",
        ["audio/x-wav"] = "audio/wav",
        ["video/quicktime"] = "video/mp4",
        ["video/x-m4v"] = "video/mp4",
    };

    public static string Resolve(string? declaredMimeType, string? fileName)
    {
        var declared = declaredMimeType?.Split(';')[0].Trim();
        if (!string.IsNullOrEmpty(declared) && declared.IndexOf('/') is > 0 and var slash && slash < declared.Length - 1
            && !string.Equals(declared, Fallback, StringComparison.OrdinalIgnoreCase))
        {
            return declared.ToLowerInvariant();
        }

        return !string.IsNullOrEmpty(fileName) && Extensions.TryGetContentType(fileName, out var byExtension)
            ? byExtension
            : Fallback;
    }

    /// <summary>The type the web-app client is sent: <see cref="Resolve"/> with browser aliases applied.</summary>
    public static string ResolveForWebApp(string? declaredMimeType, string? fileName)
    {
        var contentType = Resolve(declaredMimeType, fileName);
        return WebAppAliases.GetValueOrDefault(contentType, contentType);
    }

    public static bool IsInertReject(string? contentType)
        => contentType is not null && InertReject.Contains(contentType.Split(';')[0].Trim());

    public static bool IsHeic(string? contentType)
        => contentType is not null && contentType.Split(';')[0].Trim().ToLowerInvariant()
            is "image/heic" or "image/heif" or "image/heic-sequence" or "image/heif-sequence";

    private static FileExtensionContentTypeProvider CreateProvider()
    {
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".heic"] = "image/heic";
        provider.Mappings[".heif"] = "image/heif";
        provider.Mappings[".caf"] = "audio/x-caf";
        provider.Mappings[".amr"] = "audio/amr";
        provider.Mappings[".vcf"] = "text/vcard";
        provider.Mappings[".m4a"] = "audio/mp4";
        provider.Mappings[".mov"] = "video/quicktime";
        return provider;
    }
}
