using System.Security.Cryptography;
using System.Text;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// The local bearer token: a fresh random value per service start, written to <c>.service-token</c> in the
/// data folder, where local tools read it (the shell takes a web token from <c>/api/session</c> instead). Off Windows
/// the file is readable by its owner only.
/// </summary>
public static class AuthTokenManager
{
    internal const string TokenFileName = ".service-token";

    /// <summary>32 random bytes, URL-safe Base64 without padding.</summary>
    public static string GenerateToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string TokenFilePath() => WeltaVioPaths.DataFile(TokenFileName);

    /// <summary>Replaces the token file in one step, so a reader never sees a partial token.</summary>
    public static void WriteTokenToFile(string token) => WriteTokenToFile(token, TokenFilePath());

    internal static void WriteTokenToFile(string token, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options))
        {
            stream.Write(Encoding.UTF8.GetBytes(token));
            stream.Flush(flushToDisk: true);
        }

        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
    }
}
