namespace WeltaVio.App.Client.Services.Entitlement;

/// <summary>
/// Tags a payment link with the browser's app-account scheme, passed as client_reference_id. With an empty scheme
/// the link is returned unchanged.
/// </summary>
internal static class CheckoutUrlBuilder
{
    /// <summary>
    /// Returns the payment link with the scheme appended as client_reference_id; when the link already carries a query
    /// the pair is joined with "&amp;". A blank link returns the fallback; a blank scheme returns the link unchanged.
    /// The scheme is URL-escaped.
    /// </summary>
    public static string Build(string? paymentLink, string? scheme, string fallback)
    {
        if (string.IsNullOrWhiteSpace(paymentLink))
        {
            return fallback;
        }
        if (string.IsNullOrWhiteSpace(scheme))
        {
            return paymentLink;
        }
        // Any '?' in the link counts, even one inside a fragment.
        var separator = paymentLink.Contains('?') ? '&' : '?';
        // The scheme is escaped, so characters such as '&' or '=' in it cannot add extra query
        // pairs.
        return $"{paymentLink}{separator}client_reference_id={Uri.EscapeDataString(scheme)}";
    }
}
