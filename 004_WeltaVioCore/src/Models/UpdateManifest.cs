/*
 * Holds an update description read from JSON: version strings, package and installer URLs, an
 * optional release-notes link and a signature string.
 */
namespace WeltaVio.Core.Models;

using System.Text.Json.Serialization;



public sealed record UpdateManifest
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("displayVersion")]
    public required string DisplayVersion { get; init; }

    [JsonPropertyName("msixUrl")]
    public required string MsixUrl { get; init; }

    [JsonPropertyName("appInstallerUrl")]
    public required string AppInstallerUrl { get; init; }

    /// <summary>
    /// The only optional property; it stays null when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("releaseNotesUrl")]
    public string? ReleaseNotesUrl { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}
