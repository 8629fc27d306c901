using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace WeltaVio.App.Client.Services;

/// <summary>One registered capability surface: a stable name bound to its DOM testId.</summary>
internal sealed record CapabilitySurface(string Name, string TestId, string? SelectByZoomTarget = null);

/// <summary>
/// The merged capability registry built from every embedded fragment.
/// </summary>
internal sealed record MergedCapabilities(
    IReadOnlyDictionary<string, CapabilitySurface> Surfaces,
    IReadOnlyDictionary<string, CapabilitySurface> ZoomTargets);

/// <summary>
/// Discovers and merges every *.capabilities.json embedded resource into one capability registry.
/// </summary>
internal static class CapabilityFragmentLoader
{
    private const string FragmentSuffix = ".capabilities.json";

    /// <summary>Merges every embedded fragment in <paramref name="assembly"/> (default: this one).</summary>
    internal static MergedCapabilities LoadMerged(Assembly assembly = null!)
    {
        // The parameter default is null, so this line supplies the loader's own assembly whenever
        // no assembly is passed.
        assembly ??= typeof(CapabilityFragmentLoader).Assembly;
        var surfaces = new Dictionary<string, CapabilitySurface>(StringComparer.Ordinal);
        var zoomTargets = new Dictionary<string, CapabilitySurface>(StringComparer.Ordinal);

        // Merge order follows the order of GetManifestResourceNames, which decides which fragment
        // wins when two define the same key.
        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            // The suffix match ignores case, so ".Capabilities.JSON" resources are loaded as well.
            if (!resourceName.EndsWith(FragmentSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                continue;
            }

            MergeFragment(stream, surfaces, zoomTargets);
        }

        return new MergedCapabilities(surfaces, zoomTargets);
    }

    /// <summary>
    /// Parses one fragment and folds it into the accumulators. Malformed JSON and non-object roots are
    /// skipped; entries without a string testId are skipped.
    /// </summary>
    private static void MergeFragment(
        Stream stream,
        IDictionary<string, CapabilitySurface> surfaces,
        IDictionary<string, CapabilitySurface> zoomTargets)
    {
        JsonDocument document;
        try
        {
            // Only JsonException is caught; a stream read failure still propagates to the caller.
            document = JsonDocument.Parse(stream);
        }
        catch (JsonException)
        {
            return;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // First-wins: a key already taken by an earlier-loaded fragment is kept, never overwritten.
            if (root.TryGetProperty("surfaces", out var surfacesEl) && surfacesEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in surfacesEl.EnumerateObject())
                {
                    if (ReadString(property.Value, "testId") is { } testId)
                    {
                        // The dictionary key and CapabilitySurface.Name are the same JSON property
                        // name, compared case-sensitively. Surfaces never carry a
                        // SelectByZoomTarget.
                        surfaces.TryAdd(property.Name, new CapabilitySurface(property.Name, testId));
                    }
                }
            }

            if (root.TryGetProperty("zoomTargets", out var targetsEl) && targetsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in targetsEl.EnumerateObject())
                {
                    var name = property.Name;
                    var value = property.Value;
                    var testId = ReadString(value, "testId");
                    var selectByZoomTarget = ReadString(value, "selectByZoomTarget");
                    if (testId is not null)
                    {
                        // selectByZoomTarget is optional and stays null when it is missing or not
                        // a string, but the whole entry is dropped when testId is missing or not a
                        // string.
                        zoomTargets.TryAdd(name, new CapabilitySurface(name, testId, selectByZoomTarget));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns null when obj is not an object or the property is missing or not a string, so
    /// callers can treat any bad shape as absent.
    /// </summary>
    private static string? ReadString(JsonElement obj, string property)
    {
        return obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }
}
