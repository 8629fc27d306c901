namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Fixed update-publisher identities — not generic service defaults.
/// </summary>
public static class UpdatePublisherUrls
{
    /// <summary>Current staged publisher root.</summary>
    public const string UpdatesBaseUrl = "https://updates.example";

    /// <summary>Manifest fetch URL derived from <see cref="UpdatesBaseUrl"/>.</summary>
    public const string ManifestUrl = "https://updates.example/manifest.json";
}
