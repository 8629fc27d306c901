using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Pure resolution of which One-Click template an export should use, covering the
/// default-fallback and not-found-fallback branches.
/// </summary>
internal static class ExportTemplateResolution
{
    /// <summary>
    /// WasRequestedTemplateMissing is true only when a non-blank ID was requested and matched
    /// nothing.
    /// </summary>
    internal readonly record struct Result(ExportTemplate Template, bool WasRequestedTemplateMissing);

    /// <summary>
    /// Resolve the template to use for a One-Click export request.
    /// 1. If <paramref name="requestedTemplateId"/> matches a loaded template, use it.
    /// 2. Else if it matches a predefined built-in, use that.
    /// 3. Else fall back to the profile default, then any built-in, then any loaded, then the first predefined.
    /// </summary>
    internal static Result Resolve(
        IReadOnlyList<ExportTemplate> templates,
        Guid? defaultTemplateId,
        string? requestedTemplateId = null)
    {
        // A blank or whitespace ID counts as not requested, so falling back does not report it
        // missing.
        var requestedIsSet = !string.IsNullOrWhiteSpace(requestedTemplateId);

        if (requestedIsSet)
        {
            // Loaded templates are searched before built-ins, so a loaded template with the same
            // ID wins.
            var found = Find(templates, requestedTemplateId)
                        ?? Find(PredefinedTemplates.All, requestedTemplateId);
            if (found is not null)
                return new Result(found, WasRequestedTemplateMissing: false);
        }

        var fallback = Fallback(templates, defaultTemplateId);
        return new Result(fallback, WasRequestedTemplateMissing: requestedIsSet);
    }

    private static ExportTemplate Fallback(IReadOnlyList<ExportTemplate> templates, Guid? defaultTemplateId)
    {
        if (defaultTemplateId is { } id)
        {
            var byDefault = templates.FirstOrDefault(t => t.Id == id);
            if (byDefault is not null)
                return byDefault;
        }

        // Each step covers an empty result from the one before; with an empty list, the first
        // predefined template is the end result, assuming PredefinedTemplates.All is not empty.
        return templates.FirstOrDefault(t => t.IsBuiltIn)
               ?? templates.FirstOrDefault()
               ?? PredefinedTemplates.All[0];
    }

    /// <summary>
    /// The ID is compared as its Guid string, ignoring case, so upper- and lower-case forms of the
    /// same ID both match.
    /// </summary>
    internal static ExportTemplate? Find(IReadOnlyList<ExportTemplate> templates, string? templateId) =>
        templates.FirstOrDefault(t =>
            string.Equals(t.Id.ToString(), templateId, StringComparison.OrdinalIgnoreCase));
}
