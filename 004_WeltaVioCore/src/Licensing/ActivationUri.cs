using Shared.Environment;

namespace WeltaVio.Core.Licensing
{
    /// <summary>
    /// Parses and builds WeltaVio activation URIs of the form <c>{scheme}://activate?token=…</c>,
    /// which <c>weltavio://</c> deep links share. The license token may be percent-encoded —
    /// <see cref="Build"/> encodes it and <see cref="TryParse(string, string, out string, out ActivationUriError)"/>
    /// decodes it — so it can be carried as the value of a mail <c>?body=</c> parameter (#2115, Issue 9).
    /// </summary>
    public static class ActivationUri
    {
        /// <summary>The fixed URI host that marks an activation link.</summary>
        public const string ActivateHost = "activate";

        /// <summary>The fixed query-parameter name carrying the license token.</summary>
        public const string TokenParameter = "token";

        /// <summary>
        /// Validates <paramref name="candidate"/> and extracts its license token. Returns <c>true</c>
        /// only for an absolute URI whose scheme is the running product's activation scheme
        /// (<see cref="EnvironmentalTruth.ActivationScheme"/>) and whose host is <see cref="ActivateHost"/>
        /// with a non-blank <see cref="TokenParameter"/>; <paramref name="token"/> is then the decoded
        /// token. Otherwise (in every failure branch) <c>false</c> with <paramref name="token"/> empty
        /// and <paramref name="error"/> the specific rejection — each a legible end of activation
        /// rather than an opaque failure (#2115).
        /// </summary>
        /// <remarks>
        /// Wraps <see cref="TryParse(string, string, out string, out ActivationUriError)"/> pinning the
        /// running product's <see cref="EnvironmentalTruth.ActivationScheme"/>, so it rejects a link
        /// carrying the other product's scheme. Callers accepting another scheme use the
        /// explicit-scheme overload.
        /// </remarks>
        public static bool TryParse(string candidate, out string token, out ActivationUriError error)
        {
            // Callers that must accept a different scheme call the overload below.
            return TryParse(candidate, EnvironmentalTruth.ActivationScheme, out token, out error);
        }

        /// <summary>
        /// Validates <paramref name="candidate"/> against an explicit <paramref name="expectedScheme"/>
        /// and extracts its license token, reporting why on failure. Returns <c>true</c> only for an
        /// absolute URI whose scheme equals <paramref name="expectedScheme"/> (case-insensitively),
        /// whose host is <see cref="ActivateHost"/>, and which carries a non-blank
        /// <see cref="TokenParameter"/>; <paramref name="token"/> is then the decoded token. Otherwise
        /// (in every failure branch) <c>false</c> with <paramref name="token"/> empty and
        /// <paramref name="error"/> the specific rejection — each a legible end of activation rather
        /// than an opaque failure (#2115).
        /// </summary>
        public static bool TryParse(string candidate, string expectedScheme, out string token, out ActivationUriError error)
        {
            token = string.Empty;

            if (string.IsNullOrWhiteSpace(candidate))
            {
                error = ActivationUriError.Empty;
                return false;
            }

            // Any CR or LF is rejected before parsing, so a link cannot carry line breaks into
            // later log entries or headers.
            if (candidate.AsSpan().IndexOfAny('\r', '\n') >= 0 ||
                !Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            {
                error = ActivationUriError.Malformed;
                return false;
            }

            if (!string.Equals(uri.Scheme, expectedScheme, StringComparison.OrdinalIgnoreCase))
            {
                error = ActivationUriError.WrongScheme;
                return false;
            }

            if (!string.Equals(uri.Host, ActivateHost, StringComparison.OrdinalIgnoreCase))
            {
                error = ActivationUriError.WrongHost;
                return false;
            }

            var extracted = ParseToken(uri.Query);
            if (string.IsNullOrWhiteSpace(extracted))
            {
                error = ActivationUriError.MissingToken;
                return false;
            }

            token = extracted;
            error = ActivationUriError.None;
            return true;
        }

        /// <summary>
        /// Builds an activation URI <c>{scheme}://activate?token=…</c> with the token
        /// percent-encoded, so the result round-trips through
        /// <see cref="TryParse(string, string, out string, out ActivationUriError)"/> even for tokens
        /// carrying reserved URI characters (<c>+</c>, <c>/</c>, <c>=</c>) or whitespace.
        /// </summary>
        public static string Build(string scheme, string token)
        {
            return $"{scheme}://{ActivateHost}?{TokenParameter}={Uri.EscapeDataString(token)}";
        }

        private static string? ParseToken(string query)
        {
            // Fields without a name, such as "=x", are skipped; the first token field wins over
            // any duplicates.
            var fields = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var field in fields)
            {
                var equals = field.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                if (string.Equals(field.Substring(0, equals), TokenParameter, StringComparison.OrdinalIgnoreCase))
                {
                    // UnescapeDataString does not turn "+" into a space, so a "+" in the token
                    // survives; Build encodes it as %2B anyway.
                    return Uri.UnescapeDataString(field.Substring(equals + 1));
                }
            }

            return null;
        }
    }
}
