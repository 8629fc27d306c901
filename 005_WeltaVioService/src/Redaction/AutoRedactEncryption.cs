using System.Security.Cryptography;
using System.Text;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// DPAPI wrapper used to encrypt and decrypt the plaintext auto-redaction patterns.
/// The secret never leaves the host's current user account
/// (<see cref="DataProtectionScope.CurrentUser"/>).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AutoRedactEncryption
{
    /// <summary>
    /// Rejects null and empty input, so an empty pattern can never be stored.
    /// </summary>
    public static byte[] Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
        {
            throw new ArgumentException("Plaintext cannot be null or empty.", nameof(plaintext));
        }

        byte[] bytes = Encoding.UTF8.GetBytes(plaintext);
        // CurrentUser scope: only the same Windows user account can decrypt, so patterns stored
        // under another account will fail to unprotect.
        return ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
    }

    public static string Decrypt(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);

        if (ciphertext.Length == 0)
        {
            throw new ArgumentException("Ciphertext cannot be empty.", nameof(ciphertext));
        }

        // Throws CryptographicException if the data is damaged or was protected for another user.
        byte[] bytes = ProtectedData.Unprotect(ciphertext, optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
