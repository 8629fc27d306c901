using System.Security.Cryptography;

namespace WeltaVio.Service.Auth;

/// <summary>
/// In-memory, scoped web-app passkey store. Holds the CURRENT scoped passkey, separate from the
/// service's full-scope god token.
/// </summary>
/// <remarks>
/// <para>Every fresh <see cref="ScopedWebTokenManager"/> mints a new, 32-byte cryptographically-random
/// passkey and holds ONLY it. The god token is never stored here. The token is not persisted, so a
/// service restart mints a new one.</para>
///
/// <para>Reissue replaces only this scoped web token; it never touches the god token.</para>
/// </remarks>
public sealed class ScopedWebTokenManager
{
    /// <summary>
    /// 32 random bytes encode to a 44-character Base64 string.
    /// </summary>
    private const int TokenByteLength = 32;
    private string _currentToken;
    private readonly object _gate = new();

    public ScopedWebTokenManager()
    {
        _currentToken = Mint();
    }

    /// <summary>The current scoped web passkey. Never the god token.</summary>
    public string CurrentToken
    {
        // The lock ensures readers see the latest value written by Reissue.
        get { lock (_gate) { return _currentToken; } }
    }

    /// <summary>
    /// Replaces ONLY the scoped web token with a fresh random value, leaving the god token untouched.
    /// Returns the new web token.
    /// </summary>
    public string Reissue()
    {
        lock (_gate)
        {
            // Reissue immediately invalidates the old token for IsWebToken.
            _currentToken = Mint();
            return _currentToken;
        }
    }

    /// <summary>
    /// Validation capability backing the scoped-web passkey: true iff <paramref name="token"/> matches the
    /// current scoped web token, compared in constant time.
    /// </summary>
    /// <remarks>
    /// A null/empty candidate is rejected.
    /// </remarks>
    public bool IsWebToken(string? token)
    {
        string current;
        lock (_gate)
        {
            // Only the read is locked; the comparison runs on the captured value, so a concurrent
            // Reissue may still accept the just-replaced token.
            current = _currentToken;
        }

        return ConstantTimeEquals(token, current);
    }

    /// <summary>
    /// String equality via <see cref="CryptographicOperations.FixedTimeEquals"/> over the UTF-8 bytes of both
    /// sides; the byte-wise compare of equal-length inputs runs in constant time.
    /// </summary>
    private static bool ConstantTimeEquals(string? candidate, string current)
    {
        // Rejects an empty candidate early, so a token is never checked against an empty value.
        if (string.IsNullOrEmpty(candidate))
        {
            return false;
        }

        var candidateBytes = System.Text.Encoding.UTF8.GetBytes(candidate);
        var currentBytes = System.Text.Encoding.UTF8.GetBytes(current);
        // FixedTimeEquals returns false at once for lengths that differ, so only equal-length
        // inputs are compared in constant time.
        return CryptographicOperations.FixedTimeEquals(candidateBytes, currentBytes);
    }

    /// <summary>
    /// Strong passkey: 32 bytes of <see cref="RandomNumberGenerator"/>-filled entropy encoded as Base64.
    /// </summary>
    private static string Mint()
    {
        var bytes = new byte[TokenByteLength];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }
}
