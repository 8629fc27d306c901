using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Profile CRUD. Built-ins are seeded on first run and are read-only; mutators throw.
/// Direct edits to the per-user file are the power-user path.
/// </summary>
public interface IExportTemplateService
{
    /// <summary>
    /// TemplatesChanged covers the profile set; DefaultTemplateChanged covers only the pinned
    /// default.
    /// </summary>
    event EventHandler? TemplatesChanged;
    event EventHandler? DefaultTemplateChanged;

    Task<IReadOnlyList<ExportTemplate>> GetAllTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no profile has the id.
    /// </summary>
    Task<ExportTemplate?> GetTemplateByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the stored profile, which may differ from the argument.
    /// </summary>
    Task<ExportTemplate> CreateTemplateAsync(ExportTemplate template, CancellationToken cancellationToken = default);

    /// <summary>
    /// Built-in profiles are read-only, so updating one throws.
    /// </summary>
    Task UpdateTemplateAsync(ExportTemplate template, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a profile under a new name; copying a built-in gives an editable profile.
    /// </summary>
    Task<ExportTemplate> DuplicateTemplateAsync(Guid sourceId, string newName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Built-in profiles cannot be deleted; the call throws for them.
    /// </summary>
    Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Clear user changes to built-in profiles.</summary>
    Task ResetBuiltInTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Pin a profile as the service-wide runtime default. Throws if the id is unknown.</summary>
    Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Null when no default has been pinned.</summary>
    Task<Guid?> GetDefaultIdAsync(CancellationToken cancellationToken = default);
}
