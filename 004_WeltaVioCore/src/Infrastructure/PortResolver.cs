using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The service's loopback port and origin as a client (the shell) finds them: the
/// <see cref="WeltaVioEnvNames.Port"/> override, else the <c>Port</c> of the shared
/// <c>service.config.json</c>, else <see cref="DefaultPort"/> — the order the service binds by.
/// </summary>
public static class PortResolver
{
    private const string ConfigFileName = "service.config.json";

    /// <summary>The port used when neither the environment nor the configuration names one.</summary>
    public static int DefaultPort => EnvironmentalTruth.PortFor("service");

    /// <summary>Read afresh on every call, so a changed setting is picked up.</summary>
    public static int LoadPortFromConfig()
    {
        if (int.TryParse(EnvironmentalTruth.Get(WeltaVioEnvNames.Port), out var envPort))
            return envPort;

        return ReadConfiguredPort(WeltaVioPaths.SharedFile(ConfigFileName)) ?? DefaultPort;
    }

    public static string BuildAppOrigin(int port) => $"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}";

    public static string ResolveAppOrigin() => BuildAppOrigin(LoadPortFromConfig());

    /// <summary>
    /// The <c>Port</c> number of the configuration file (name matched case-insensitively, comments
    /// and trailing commas allowed, as the service reads it); null when the file is missing or
    /// unreadable, or names no integer port — the service then uses its defaults too.
    /// </summary>
    private static int? ReadConfiguredPort(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            if (JsonNode.Parse(File.ReadAllText(path), documentOptions: options) is not JsonObject root)
                return null;

            var port = root.FirstOrDefault(p => string.Equals(p.Key, "Port", StringComparison.OrdinalIgnoreCase)).Value;
            return port is JsonValue value && value.TryGetValue(out int configured) ? configured : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
