namespace WeltaVio.Core.Licensing;

/// <summary>
/// Outcome of parsing a <c>weltavio://activate?t=</c> activation URI: only the single <c>t</c> query parameter is assembled, every other parameter is ignored, and the scheme plus host are product invariants. A failure is a distinct named state surfaced rather than swallowed, which is why this seam reports a reason instead of writing UI.
/// </summary>
public enum ActivationUriError
{
    /// <summary>No failure — the URI is well-formed and carries the token in <see cref="ActivationUriParseResult.Token"/>.</summary>
    None,
    /// <summary>The URI string was null, empty, or whitespace.</summary>
    Empty,
    /// <summary>The URI is syntactically invalid (including an undecodable <c>t</c> value).</summary>
    Malformed,
    /// <summary>The scheme is not <c>weltavio</c> (case-insensitive per RFC 3986).</summary>
    WrongScheme,
    /// <summary>The host is not <c>activate</c> (case-insensitive per RFC 3986).</summary>
    WrongHost,
    /// <summary>The host matched but the <c>t</c> query parameter is absent or empty.</summary>
    MissingToken,
}
