// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI) on non-Windows builds; Windows
// builds use the package. Protect/Unprotect for the current user, as WeltaVio calls them: AES-256-GCM with
// a random per-user key kept in a file only that user can read (mode 0600, in a 0700 folder under the
// local application data folder: LOCALAPPDATA when set, else the OS's). The optional entropy is bound in
// as associated data, so it must match on Unprotect, as with DPAPI. Damaged data, or data protected under
// another key, throws CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = UserKey(scope);
        var output = new byte[1 + NonceSize + TagSize + userData.Length];
        output[0] = FormatVersion;
        var nonce = output.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(1 + NonceSize + TagSize), output.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != FormatVersion)
            throw new CryptographicException("The data is not protected data of this format.");
        var key = UserKey(scope);
        var plain = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser)
            throw new PlatformNotSupportedException("Only the current-user scope is available off Windows.");

        var root = Environment.GetEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } set
            ? set
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var folder = Path.Combine(root, "ProtectedData");
        var path = Path.Combine(folder, Environment.UserName + ".key");
        lock (KeyGate)
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllBytes(path);
                if (existing.Length == 32)
                    return existing;
                throw new CryptographicException($"The key file {path} is damaged.");
            }

            Directory.CreateDirectory(folder);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            try
            {
                using var stream = new FileStream(path, options);
                stream.Write(key);
                stream.Flush(flushToDisk: true);
                return key;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process created the key first: use that one.
                return File.ReadAllBytes(path);
            }
        }
    }
}
