#pragma warning disable 1591
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Reads and writes the Shell's last window bounds as the <c>"WindowBounds"</c> section of the
/// user-editable config file.
///
/// <para>
/// The reader and the writer both address the section by the same key
/// (<see cref="SectionName"/>), so one Shell instance persists exactly what the next one reads
/// back.
/// </para>
///
/// <para>
/// <b>Best-effort persistence: a corrupt section is treated as absent, and a corrupt file is
/// never overwritten</b> — the Shell then launches at its default placement and never loses
/// unrelated settings to a stale window-position blob.
/// </para>
/// </summary>
public sealed class ShellWindowBoundsStore
{
    /// <summary>
    /// The reader and the writer both use this key. Renaming it orphans any section saved under the
    /// old name, and the Shell then starts at its default placement.
    /// </summary>
    public const string SectionName = "WindowBounds";
    private const string XKey = "X";
    private const string YKey = "Y";
    private const string WidthKey = "Width";
    private const string HeightKey = "Height";
    private const string MaximizedKey = "Maximized";

    /// <summary>
    /// Skips comments and accepts trailing commas because the file is edited by hand. Without these
    /// options a user's comment would make the whole file unparseable. The writer would then refuse
    /// to save, and the reader would return null.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly AtomicFileWriter _writer;

    public ShellWindowBoundsStore(string filePath, AtomicFileWriter writer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(writer);

        _filePath = filePath;
        _writer = writer;
    }

    /// <summary>The config file this store reads and writes.</summary>
    public string FilePath => _filePath;

    /// <summary>
    /// Reads the persisted bounds, or <c>null</c> when the Shell has none to apply yet (file
    /// missing, section missing, or section corrupt).
    /// </summary>
    public async Task<ShellWindowBounds?> ReadAsync(CancellationToken ct = default)
    {
        try
        {
            JsonObject? root = await ReadRootAsync(ct).ConfigureAwait(false);
            // A missing file, a non-object root and a section that is not an object all mean "no
            // saved bounds".
            if (root?[SectionName] is not JsonObject section)
            {
                return null;
            }

            double? x = ReadNumber(section, XKey);
            double? y = ReadNumber(section, YKey);
            double? width = ReadNumber(section, WidthKey);
            double? height = ReadNumber(section, HeightKey);
            // All four numbers must be present, numeric and finite. A partial record is rejected
            // rather than filled with guesses. Maximized, by contrast, defaults to false when
            // missing.
            if (x is null || y is null || width is null || height is null)
            {
                return null;
            }

            return new ShellWindowBounds(x.Value, y.Value, width.Value, height.Value, ReadBool(section, MaximizedKey));
        }
        catch (Exception)
        {
            return null; // best-effort: an unreadable section means "no persisted bounds", not a crash
        }
    }

    /// <summary>
    /// Writes <paramref name="bounds"/> into the <c>"WindowBounds"</c> section, creating the
    /// config file if it does not exist yet — but only when the file is genuinely absent. A
    /// file that exists but cannot be parsed as a JSON root (corrupt, or a non-object root) is
    /// never replaced: doing so would silently discard the user's other, valid settings.
    /// </summary>
    public async Task<bool> WriteAsync(ShellWindowBounds bounds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bounds);

        try
        {
            JsonObject? root = await ReadRootAsync(ct).ConfigureAwait(false);
            // A null root covers two different cases: the file is absent, or it exists but does
            // not parse as an object. Only the absent case may create a fresh file.
            if (root is null)
            {
                if (File.Exists(_filePath))
                {
                    return false; // a real file that cannot be safely merged into: leave it untouched
                }

                root = new JsonObject();
            }

            // Replaces only this section. Every other key already in the root is carried through
            // the rewrite unchanged.
            root[SectionName] = new JsonObject
            {
                [XKey] = bounds.X,
                [YKey] = bounds.Y,
                [WidthKey] = bounds.Width,
                [HeightKey] = bounds.Height,
                [MaximizedKey] = bounds.Maximized
            };

            // GetDirectoryName returns null or empty for a bare file name. CreateDirectory is
            // skipped in that case because the file goes into the current directory.
            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            await _writer.WriteAllTextAsync(_filePath, root.ToJsonString(WriteOptions), ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            // A failed read, parse or write reports false instead of throwing. The caller then
            // keeps its last written record and retries on the next save.
            return false;
        }
    }

    private async Task<JsonObject?> ReadRootAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        string text = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
        // Parse throws on malformed JSON, and that exception propagates to the callers' catch
        // blocks. A valid non-object root, such as an array, comes back as null through the "as"
        // cast.
        return JsonNode.Parse(text, documentOptions: ParseOptions) as JsonObject;
    }

    private static double? ReadNumber(JsonObject section, string key)
    {
        // TryGetValue fails for strings and booleans. A finite check then rejects NaN or infinity,
        // which would otherwise place the window nowhere.
        if (section[key] is not JsonValue value || !value.TryGetValue(out double number) || !double.IsFinite(number))
        {
            return null;
        }

        return number;
    }

    private static bool ReadBool(JsonObject section, string key)
        => section[key] is JsonValue value && value.TryGetValue(out bool flag) && flag;
}
