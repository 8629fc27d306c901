/*
 * Persists user-defined export templates as one JSON list in a storage directory, with a separate
 * JSON file holding the id of the default template. No list is cached: every public call reads the
 * file through LoadAsync and changes the list in memory. Each write saves the whole list back with
 * SaveAsync before raising TemplatesChanged. Built-in templates are never taken from disk;
 * LoadAsync drops any stored entry flagged IsBuiltIn and puts the entries of
 * PredefinedTemplates.All at the front.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Service.Export;

public sealed class ExportTemplateService : IExportTemplateService
{
    /// <summary>
    /// Both file names are joined to the same storage directory in the constructor, so the two
    /// files always sit side by side.
    /// </summary>
    private const string TemplateFileName = "export-templates.json";
    private const string DefaultIdFileName = "export-template-default.json";
    /// <summary>
    /// Counted as string Length in UTF-16 code units: a 64-character name passes and a 65-character
    /// name throws in ValidateName.
    /// </summary>
    private const int MaxNameLength = 64;

    /// <summary>
    /// Used for both files and for DeepCopy; enums are written as their names rather than as
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Property names are matched case-insensitively, so files whose property names differ only in
    /// casing still load; the enum converter reads the names written by SerializerOptions.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializerOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _storageDirectory;
    private readonly string _filePath;
    private readonly string _defaultIdFilePath;
    private readonly AtomicFileWriter _fileWriter;

    public ExportTemplateService()
        : this(WeltaVioPaths.DataFile())
    {
    }

    public ExportTemplateService(string storageDirectory)
        : this(storageDirectory, new AtomicFileWriter())
    {
    }

    /// <summary>
    /// Only the directory string is checked here; the directory itself is created lazily by
    /// EnsureStorageDirectory on the first load or save.
    /// </summary>
    internal ExportTemplateService(string storageDirectory, AtomicFileWriter fileWriter)
    {
        if (string.IsNullOrWhiteSpace(storageDirectory))
        {
            throw new ArgumentException("Storage directory cannot be null or whitespace.", nameof(storageDirectory));
        }

        _storageDirectory = storageDirectory;
        _filePath = Path.Combine(_storageDirectory, TemplateFileName);
        _defaultIdFilePath = Path.Combine(_storageDirectory, DefaultIdFileName);
        _fileWriter = fileWriter ?? throw new ArgumentNullException(nameof(fileWriter));
    }

    /// <summary>
    /// Raised only after a successful save, synchronously on the thread that made the change; if
    /// the save throws, the event is not raised.
    /// </summary>
    public event EventHandler? TemplatesChanged;

    public event EventHandler? DefaultTemplateChanged;

    public async Task<IReadOnlyList<ExportTemplate>> GetAllTemplatesAsync(CancellationToken cancellationToken = default)
    {
        // Name order uses the default culture-aware string comparer, unlike the ordinal comparison
        // used for uniqueness checks.
        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Keep predefined templates first, then user templates, ordered by name within each group
        return templates
            .OrderBy(t => t.IsBuiltIn ? 0 : 1)
            .ThenBy(t => t.Name)
            .ToList();
    }

    public async Task<ExportTemplate?> GetTemplateByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return templates.FirstOrDefault(t => t.Id == id);
    }

    public async Task<ExportTemplate> CreateTemplateAsync(ExportTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        ValidateName(template.Name);

        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        EnsureNameUnique(template.Name, excludeId: null, templates);

        // The caller's object is stamped and stored as is, so any Id or IsBuiltIn it carried is
        // overwritten and the same instance is returned.
        template.Id = Guid.NewGuid();
        template.IsBuiltIn = false;
        template.CreatedAt = DateTime.UtcNow;
        template.ModifiedAt = DateTime.UtcNow;
        templates.Add(template);

        await SaveAsync(templates, cancellationToken).ConfigureAwait(false);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
        return template;
    }

    public async Task UpdateTemplateAsync(ExportTemplate template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);

        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var existing = templates.FirstOrDefault(t => t.Id == template.Id)
            ?? throw new KeyNotFoundException($"Template {template.Id} not found.");

        // The stored entry decides built-in status, not the incoming object, so clearing the flag
        // on the argument does not get past this check.
        if (existing.IsBuiltIn)
        {
            throw new InvalidOperationException("Built-in templates cannot be modified directly. Duplicate the template first.");
        }

        ValidateName(template.Name);
        // Excluding the template's own id lets it keep its name or change only its casing, for
        // example from "Report" to "report".
        EnsureNameUnique(template.Name, excludeId: template.Id, templates);

        template.IsBuiltIn = false;
        // CreatedAt comes from the stored entry, so an update cannot change it; the caller's
        // instance then replaces the stored one at the same list position.
        template.CreatedAt = existing.CreatedAt;
        template.ModifiedAt = DateTime.UtcNow;

        var index = templates.IndexOf(existing);
        templates[index] = template;

        await SaveAsync(templates, cancellationToken).ConfigureAwait(false);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<ExportTemplate> DuplicateTemplateAsync(Guid sourceId, string newName, CancellationToken cancellationToken = default)
    {
        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var source = templates.FirstOrDefault(t => t.Id == sourceId)
            ?? throw new KeyNotFoundException($"Template {sourceId} not found.");

        ValidateName(newName);
        EnsureNameUnique(newName, excludeId: null, templates);

        // Built-ins may be duplicated; the copy gets a new id and user status, so it can then be
        // updated or deleted like any user template.
        var copy = DeepCopy(source);
        copy.Id = Guid.NewGuid();
        copy.Name = newName;
        copy.IsBuiltIn = false;
        copy.CreatedAt = DateTime.UtcNow;
        copy.ModifiedAt = DateTime.UtcNow;

        templates.Add(copy);
        await SaveAsync(templates, cancellationToken).ConfigureAwait(false);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
        return copy;
    }

    public async Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var templates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var template = templates.FirstOrDefault(t => t.Id == id)
            ?? throw new KeyNotFoundException($"Template {id} not found.");

        if (template.IsBuiltIn)
        {
            throw new InvalidOperationException("Built-in templates cannot be deleted.");
        }

        templates.Remove(template);
        await SaveAsync(templates, cancellationToken).ConfigureAwait(false);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any Guid is written without checking that a template has it; GetTemplateByIdAsync returns
    /// null for an id that matches nothing.
    /// </summary>
    public async Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureStorageDirectory();
        var json = JsonSerializer.Serialize(id, SerializerOptions);
        await _fileWriter.WriteAllTextAsync(_defaultIdFilePath, json, cancellationToken).ConfigureAwait(false);
        DefaultTemplateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<Guid?> GetDefaultIdAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_defaultIdFilePath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_defaultIdFilePath, cancellationToken).ConfigureAwait(false);
            // The id is stored as a quoted JSON string, which the default Guid handling parses
            // back.
            return JsonSerializer.Deserialize<Guid>(json, DeserializerOptions);
        }
        catch (JsonException)
        {
            // Unparseable content reads as no default, but I/O errors other than JsonException
            // still reach the caller.
            return null;
        }
    }

    /// <summary>
    /// LoadAsync already swaps stored built-ins for fresh ones, so this call mainly rewrites the
    /// file so its built-in entries match PredefinedTemplates.All and notifies listeners.
    /// </summary>
    public async Task ResetBuiltInTemplatesAsync(CancellationToken cancellationToken = default)
    {
        var userTemplates = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Remove any existing built-in templates and replace with fresh copies from PredefinedTemplates
        userTemplates.RemoveAll(t => t.IsBuiltIn);
        userTemplates.InsertRange(0, PredefinedTemplates.All);

        await SaveAsync(userTemplates, cancellationToken).ConfigureAwait(false);
        TemplatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<List<ExportTemplate>> LoadAsync(CancellationToken cancellationToken)
    {
        EnsureStorageDirectory();

        // A missing file is seeded with the built-ins and that list is returned, so the first read
        // also writes to disk.
        if (!File.Exists(_filePath))
        {
            var defaults = PredefinedTemplates.All.ToList();
            await SaveAsync(defaults, cancellationToken).ConfigureAwait(false);
            return defaults;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false);
            // A file containing only the JSON literal null yields an empty list instead of
            // failing.
            var userTemplates = JsonSerializer.Deserialize<List<ExportTemplate>>(json, DeserializerOptions) ?? [];

            // Remove any persisted built-in templates and prepend fresh copies from code
            userTemplates.RemoveAll(t => t.IsBuiltIn);
            // Built-ins therefore always precede user templates in the returned list, and any
            // changes to built-in entries in the file are discarded.
            userTemplates.InsertRange(0, PredefinedTemplates.All);

            return userTemplates;
        }
        catch (JsonException)
        {
            // A file that fails to parse is overwritten with the built-ins alone, so the user
            // templates it held are not recovered.
            var defaults = PredefinedTemplates.All.ToList();
            try
            {
                // Only IOException is swallowed; other failures while writing the defaults, such
                // as cancellation, still reach the caller.
                await SaveAsync(defaults, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // If we can't save, still return defaults so the app can function
            }
            return defaults;
        }
    }

    /// <summary>
    /// The whole list is serialized, built-ins included, even though LoadAsync ignores stored
    /// built-ins; the write goes through the injected AtomicFileWriter.
    /// </summary>
    private async Task SaveAsync(List<ExportTemplate> templates, CancellationToken cancellationToken)
    {
        EnsureStorageDirectory();
        var json = JsonSerializer.Serialize(templates, SerializerOptions);
        await _fileWriter.WriteAllTextAsync(_filePath, json, cancellationToken).ConfigureAwait(false);
    }

    private void EnsureStorageDirectory()
    {
        if (!Directory.Exists(_storageDirectory))
        {
            Directory.CreateDirectory(_storageDirectory);
        }
    }

    private static void ValidateName(string name)
    {
        // Whitespace-only names are rejected, but names are not trimmed, so " A" and "A" count as
        // different names.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Template name is required.");
        }

        if (name.Length > MaxNameLength)
        {
            throw new ArgumentException($"Template name must be {MaxNameLength} characters or fewer.");
        }
    }

    private static void EnsureNameUnique(string name, Guid? excludeId, IEnumerable<ExportTemplate> templates)
    {
        // Ordinal ignore-case comparison applies no culture rules, so "Summary" and "SUMMARY"
        // clash; every template, built-in or user, is checked except the one matching excludeId.
        var conflict = templates.FirstOrDefault(t =>
            t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            && (excludeId is null || t.Id != excludeId.Value));
        if (conflict is not null)
        {
            throw new ArgumentException($"A template named \"{name}\" already exists.");
        }
    }

    /// <summary>
    /// Round-tripping through JSON means only properties the serializer writes and reads are
    /// carried over; anything it skips gets its default value in the copy.
    /// </summary>
    private static ExportTemplate DeepCopy(ExportTemplate source)
    {
        var json = JsonSerializer.Serialize(source, SerializerOptions);
        return JsonSerializer.Deserialize<ExportTemplate>(json, DeserializerOptions)!;
    }
}
