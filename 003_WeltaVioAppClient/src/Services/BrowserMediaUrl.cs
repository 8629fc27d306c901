/*
 * Builds browser-loadable media URLs by appending a query string. The query always carries
 * client=webapp, plus the escaped access token and udid when they are not blank, so a plain URL
 * request can identify the caller.
 */
using WeltaVio.Core.Api;

namespace WeltaVio.App.Client.Services;

internal static class BrowserMediaUrl
{
    internal static string ForAttachment(string attachmentId, string token, string udid)
    {
        return WithCarriers(ApiEndpoints.Media.Attachment(attachmentId), token, udid);
    }

    internal static string WithCarriers(string url, string token, string udid)
    {
        var parameters = new List<string> { "client=webapp" };
        if (!string.IsNullOrWhiteSpace(token))
        {
            parameters.Add($"access_token={Uri.EscapeDataString(token)}");
        }

        if (!string.IsNullOrWhiteSpace(udid))
        {
            parameters.Add($"udid={Uri.EscapeDataString(udid)}");
        }

        // With a blank token the result looks like "…?client=webapp&udid=abc".
        return $"{url}?{string.Join('&', parameters)}";
    }
}
