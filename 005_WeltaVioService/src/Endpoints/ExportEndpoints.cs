/*
 * Exposes HTTP endpoints for managing export templates and for starting, polling and cancelling
 * chat exports, delegating the real work to injected services. Each handler computes its
 * validation result first and passes it, with an async work delegate, to HandlerInvoker.RunAsync,
 * which yields the IResult. Handlers signal a ready-made error response by throwing
 * PreBuiltResultException. Templates live in IExportTemplateService, whose default id is stored as
 * Guid.Empty when unset and reported to clients as null. StartExport registers a job in
 * ExportJobRegistry, runs hydration and the PDF engine to completion, and records success or
 * failure there; GetResult and CancelExport then read or act on that same registry entry by
 * ExportId.
 */
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Service.Export;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Export;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Export-related endpoints: local template management and PDF export
/// orchestration over the canonical
/// <see cref="WeltaVio.Core.Models.ExportTemplate"/> shape.
/// </summary>
public static class ExportEndpoints
{
    /// <summary>
    /// Registers the export / template-management endpoints on <paramref name="app"/>
    /// and returns it for chaining.
    /// </summary>
    public static WebApplication MapExportEndpoints(this WebApplication app)
    {
        // Every route requires authorization. All routes are POST with a JSON body except the two
        // preview GET routes, which take the preview id and an integer page index from the path.
        // DeviceContextEndpointFilter is attached only to start, start-batch and preview.
        app.MapPost("/api/export/templates", ListTemplates)
            .RequireAuthorization()
            .WithName("ExportListTemplates");

        app.MapPost("/api/export/templates/create", CreateTemplate)
            .RequireAuthorization()
            .WithName("ExportCreateTemplate");

        app.MapPost("/api/export/templates/update", UpdateTemplate)
            .RequireAuthorization()
            .WithName("ExportUpdateTemplate");

        app.MapPost("/api/export/templates/delete", DeleteTemplate)
            .RequireAuthorization()
            .WithName("ExportDeleteTemplate");

        app.MapPost("/api/export/templates/set-default", SetDefaultTemplate)
            .RequireAuthorization()
            .WithName("ExportSetDefaultTemplate");

        app.MapPost("/api/export/start", StartExport)
            .AddEndpointFilter<WeltaVio.Service.Extensions.DeviceContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("ExportStart");
        app.MapPost("/api/export/start-batch", WeltaVio.Service.Endpoints.ExportBatchEndpoints.StartBatchExport)
            .AddEndpointFilter<WeltaVio.Service.Extensions.DeviceContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("ExportStartBatch");
        app.MapPost("/api/export/preview", WeltaVio.Service.Endpoints.ExportPreviewEndpoints.PreviewExport)
            .AddEndpointFilter<WeltaVio.Service.Extensions.DeviceContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("ExportPreview");
        app.MapPost("/api/export/result", GetResult)
            .RequireAuthorization()
            .WithName("ExportResult");
        app.MapPost("/api/export/cancel", CancelExport)
            .RequireAuthorization()
            .WithName("ExportCancel");
        // The :int route constraint means a non-integer page index does not match this route at
        // all.
        app.MapGet("/api/export/preview-page/{previewId}/{pageIndex:int}", WeltaVio.Service.Endpoints.ExportPreviewEndpoints.GetPreviewPage)
            .RequireAuthorization()
            .WithName("ExportPreviewPage");
        app.MapGet("/api/export/preview-links/{previewId}/{pageIndex:int}", WeltaVio.Service.Endpoints.ExportPreviewEndpoints.GetPreviewPageLinks)
            .RequireAuthorization()
            .WithName("ExportPreviewPageLinks");

        return app;
    }

    // ------------------------------------------------------------------
    // Template handlers.
    // ------------------------------------------------------------------

    public static Task<IResult> ListTemplates(
        IExportTemplateService templates,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
        => HandlerInvoker.RunAsync(logger, nameof(ListTemplates), async () => new ExportTemplatesResponse
        {
            Success = true,
            Templates = await templates.GetAllTemplatesAsync(cancellationToken).ConfigureAwait(false),
            DefaultTemplateId = NormaliseDefaultId(await templates.GetDefaultIdAsync(cancellationToken).ConfigureAwait(false)),
        }, cancellationToken);

    /// <summary>
    /// ValidateTemplateBody runs when the handler is called, before RunAsync, so a null body or
    /// blank Name produces a validation result instead of a service call. The response carries
    /// whatever CreateTemplateAsync returns.
    /// </summary>
    public static Task<IResult> CreateTemplate(
        ExportTemplate request,
        IExportTemplateService templates,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
        => HandlerInvoker.RunAsync(
            logger,
            nameof(CreateTemplate),
            validation: ValidateTemplateBody(request),
            work: async () => new ExportTemplateResponse
            {
                Success = true,
                Template = await templates.CreateTemplateAsync(request, cancellationToken).ConfigureAwait(false),
            },
            cancellationToken);

    /// <summary>
    /// Unlike create, the response echoes the request body rather than re-reading the stored
    /// template, so it shows only what the client sent.
    /// </summary>
    public static Task<IResult> UpdateTemplate(
        ExportTemplate request,
        IExportTemplateService templates,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
        => HandlerInvoker.RunAsync(
            logger,
            nameof(UpdateTemplate),
            validation: ValidateTemplateBody(request),
            work: async () =>
            {
                // A KeyNotFoundException from the update becomes a 404 carrying its message; any
                // other exception propagates unchanged.
                await RunMappingNotFoundAsync(() => templates.UpdateTemplateAsync(request, cancellationToken))
                    .ConfigureAwait(false);
                return new ExportTemplateResponse { Success = true, Template = request };
            },
            cancellationToken);

    public static Task<IResult> DeleteTemplate(
        ExportTemplateIdRequest request,
        IExportTemplateService templates,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
        => HandlerInvoker.RunAsync(
            logger,
            nameof(DeleteTemplate),
            validation: ValidateTemplateId(request),
            work: async () =>
            {
                // The delete runs before the default check, so an unknown id ends in a 404 and the
                // stored default is left untouched.
                await RunMappingNotFoundAsync(() => templates.DeleteTemplateAsync(request.TemplateId, cancellationToken))
                    .ConfigureAwait(false);

                // If the deleted template was the default, clear the default reference.
                var currentDefault = await templates.GetDefaultIdAsync(cancellationToken).ConfigureAwait(false);
                // The default is reset to Guid.Empty, and NormaliseDefaultId later reports that
                // value to ListTemplates callers as null.
                if (currentDefault == request.TemplateId)
                    await templates.SetDefaultAsync(Guid.Empty, cancellationToken).ConfigureAwait(false);

                return new ExportTemplateMutationResponse { Success = true };
            },
            cancellationToken);

    public static Task<IResult> SetDefaultTemplate(
        ExportTemplateIdRequest request,
        IExportTemplateService templates,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
        => HandlerInvoker.RunAsync(
            logger,
            nameof(SetDefaultTemplate),
            validation: ValidateTemplateId(request),
            work: async () =>
            {
                // Existence is checked explicitly here, not through RunMappingNotFoundAsync, so an
                // unknown id gets a 404 before SetDefaultAsync is ever called.
                var existing = await templates.GetTemplateByIdAsync(request.TemplateId, cancellationToken).ConfigureAwait(false);
                if (existing is null)
                    throw new PreBuiltResultException(HandlerHelpers.NotFound($"No template with id '{request.TemplateId}'."));

                await templates.SetDefaultAsync(request.TemplateId, cancellationToken).ConfigureAwait(false);
                return new ExportTemplateMutationResponse { Success = true };
            },
            cancellationToken);

    /// <summary>
    /// Runs a mutation and turns only KeyNotFoundException into a pre-built 404 whose message is
    /// the exception's own. Because the mutation is awaited inside the try, exceptions thrown
    /// asynchronously are caught as well.
    /// </summary>
    private static async Task RunMappingNotFoundAsync(Func<Task> mutation)
    {
        try
        {
            await mutation().ConfigureAwait(false);
        }
        catch (KeyNotFoundException ex)
        {
            throw new PreBuiltResultException(HandlerHelpers.NotFound(ex.Message));
        }
    }

    /// <summary>
    /// Collapses both null and Guid.Empty to null, so the "no default" value written by
    /// DeleteTemplate never reaches clients as Guid.Empty.
    /// </summary>
    private static Guid? NormaliseDefaultId(Guid? id)
        => id is null || id.Value == Guid.Empty ? null : id;

    /// <summary>
    /// Returns null when the body is usable and a validation IResult otherwise. Name must contain
    /// at least one non-whitespace character, so a name of two spaces is rejected.
    /// </summary>
    private static IResult? ValidateTemplateBody(ExportTemplate? request)
    {
        if (request is null) return HandlerHelpers.ValidationError("Request body is required");
        if (string.IsNullOrWhiteSpace(request.Name)) return HandlerHelpers.ValidationError("Name is required");
        return null;
    }

    /// <summary>
    /// Guid.Empty is the value used to mean "no default", and it is not accepted as a template id
    /// for delete or set-default.
    /// </summary>
    private static IResult? ValidateTemplateId(ExportTemplateIdRequest? request)
    {
        if (request is null) return HandlerHelpers.ValidationError("Request body is required");
        if (request.TemplateId == Guid.Empty) return HandlerHelpers.ValidationError("TemplateId is required");
        return null;
    }

    // ------------------------------------------------------------------
    // Export orchestration.
    // ------------------------------------------------------------------

    /// <summary>
    /// <c>POST /api/export/start</c> — validates the request, resolves and hydrates the
    /// export request, then runs <see cref="PdfExportEngine"/> under a freshly
    /// registered job and returns its <c>ExportId</c>; the outcome can then be
    /// fetched from <c>/api/export/result</c>.
    /// </summary>
    public static Task<IResult> StartExport(
        WeltaVio.Core.Models.Export.WebExportRequest request,
        WeltaVio.Service.Export.ExportRequestHydrator hydrator,
        IExportTemplateService templates,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements,
        WeltaVio.Export.PdfExportEngine engine,
        WeltaVio.Service.Export.ExportJobRegistry registry,
        WeltaVio.Service.Export.ExportOutputPathResolver paths,
        WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceContext,
        WeltaVio.Core.Entitlements.IArtifactGenerationRecorder recorder,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
    {
        // Validation is evaluated eagerly against the request and the device context, before any
        // template lookup or job setup.
        var validation = ExportRequestValidator.ValidateStart(request, deviceContext);
        return HandlerInvoker.RunAsync(logger, nameof(StartExport), validation, async () =>
        {
            // ResolveTemplateAsync throws ArgumentException for an unparseable id and
            // InvalidOperationException for a missing template. Both happen before the job
            // directory is created and the job is registered, so neither leaves a job behind.
            var template = await ResolveTemplateAsync(templates, request.TemplateId, cancellationToken).ConfigureAwait(false);
            template = WeltaVio.Service.Endpoints.ExportPreviewEndpoints.ApplyTemplateOverride(template, request.TemplateOverride);
            // The client's requested gates are combined with the caller's entitlements. The
            // resulting effective set is passed to hydration and decides below whether an artifact
            // generation is recorded.
            var gates = WeltaVio.Service.Export.ExportGatePolicy.ResolveEffectiveGates(request.Gates, entitlements);
            // A fresh GUID string is the registry key, is passed to EnsureJobDirectory, and is
            // returned to the client as ExportId.
            var exportId = Guid.NewGuid().ToString();
            var jobDir = paths.EnsureJobDirectory(request.DeviceUdid, exportId);
            var templateName = template.Name;
            // Output path, content type and suggested file name all derive from the template name
            // and output mode. They are computed after ApplyTemplateOverride, so an overridden
            // name is the one used.
            var outputPath = paths.BuildOutputPath(jobDir, templateName, request.OutputMode);
            var contentType = WeltaVio.Service.Export.ExportOutputPathResolver.ContentTypeFor(request.OutputMode);
            var suggestedFileName = WeltaVio.Service.Export.ExportOutputPathResolver.SuggestedFileNameFor(templateName, request.OutputMode);

            var job = new WeltaVio.Service.Export.ExportJobState
            {
                ExportId = exportId,
                DeviceUdid = request.DeviceUdid,
                Mode = request.OutputMode.ToString(),
                ContentType = contentType,
                SuggestedFileName = suggestedFileName,
                Status = WeltaVio.Service.Export.ExportJobStatus.Running,
            };
            // The job is registered as Running before hydration, so GetResult and CancelExport can
            // find it while the export is still in progress.
            registry.TryRegister(job);

            WeltaVio.Core.Diagnostics.ExportResult result;
            try
            {
                // Hydration is inside the try as well: an unknown chat or a cancel during hydration
                // also ends the job as Failed (or Cancelled) and removes its directory.
                var exportRequest = await hydrator.HydrateAsync(
                    request.DeviceUdid, request.ChatId, template, request.ViewId,
                    request.FilterFrom, request.FilterTo, outputPath, exportId,
                    gates, request.OutputMode == WeltaVio.Core.Models.Enums.ExportOutputMode.ChatBundle,
                    job.CancellationSource.Token,
                    entitlementCutoff: WeltaVio.Service.Entitlements.MessageWindowPolicy.ResolveExportCutoff(entitlements, DateTime.UtcNow)).ConfigureAwait(false);
                // Hydration and the engine both use the job's own cancellation token rather than
                // the request token, so this export is cancelled through the job's
                // CancellationSource. The engine is awaited here, so the start request does not
                // respond until the export has finished or failed.
                result = await engine.ExportAsync(exportRequest, null, job.CancellationSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An OperationCanceledException is recorded with a fixed message; any other
                // exception stores its own message. The rethrow leaves the HTTP response to
                // HandlerInvoker.
                registry.SetFailed(exportId, ex is OperationCanceledException ? "The export was cancelled." : ex.Message);
                DiscardJobDirectory(jobDir, logger);
                throw;
            }

            // For SeparateFiles, the parent directory of the engine's OutputPath is stored instead
            // of the path itself; for example, jobs/dev/abc/a.pdf is stored as jobs/dev/abc.
            // GetDirectoryName returns null for a root path, and the path itself is then kept.
            var resultDir = request.OutputMode == ExportOutputMode.SeparateFiles
                ? System.IO.Path.GetDirectoryName(result.OutputPath) ?? result.OutputPath
                : result.OutputPath;
            registry.SetComplete(exportId, resultDir, result);

            // Recording happens only after SetComplete, so failed or cancelled exports are never
            // recorded. CancellationToken.None keeps the request token from aborting the record
            // once the export has succeeded.
            if (gates.IncludesLegalArtifacts)
                await recorder.RecordAsync(DateTime.UtcNow, CancellationToken.None).ConfigureAwait(false);

            return new ExportStartResponse
            {
                Success = true,
                ExportId = exportId,
                Mode = job.Mode,
                SuggestedFileName = suggestedFileName,
                ContentType = contentType,
            };
        }, cancellationToken);
    }

    /// <summary>
    /// <c>POST /api/export/result</c> — returns the outcome of a previously started
    /// export. While the job is not complete the response is
    /// <c>Success: false</c> with the job's current <c>Status</c>, not an error;
    /// an unknown <c>ExportId</c> is a 404.
    /// </summary>
    public static Task<IResult> GetResult(
        ExportJobIdRequest request,
        WeltaVio.Service.Export.ExportJobRegistry registry,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace ExportId is rejected up front. The work delegate is
        // synchronous and wraps its answer in Task.FromResult.
        var validation = string.IsNullOrWhiteSpace(request.ExportId)
            ? HandlerHelpers.ValidationError("ExportId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, nameof(GetResult), validation, () =>
        {
            var job = registry.Get(request.ExportId)
                ?? throw new PreBuiltResultException(HandlerHelpers.NotFound($"No export job with id '{request.ExportId}'."));

            // Any status other than Complete, or a Complete job with no stored result, is reported
            // as Success false rather than as an error. A Running job with no ErrorMessage gets
            // the message "The export is Running."
            if (job.Status != WeltaVio.Service.Export.ExportJobStatus.Complete || job.Result is null)
            {
                return Task.FromResult<ExportResultResponse>(new ExportResultResponse
                {
                    Success = false,
                    Status = job.Status.ToString(),
                    ErrorCode = "INVALID_OPERATION",
                    ErrorMessage = job.ErrorMessage ?? $"The export is {job.Status}.",
                });
            }

            // Only the failures and the count of attempted messages are returned; the exported
            // output itself is not part of this response.
            return Task.FromResult<ExportResultResponse>(new ExportResultResponse
            {
                Success = true,
                Status = job.Status.ToString(),
                Failures = job.Result.Failures,
                TotalMessagesAttempted = job.Result.TotalMessagesAttempted,
            });
        }, cancellationToken);
    }

    /// <summary>
    /// <c>POST /api/export/cancel</c> — requests cancellation of a running export.
    /// </summary>
    public static Task<IResult> CancelExport(
        ExportJobIdRequest request,
        WeltaVio.Service.Export.ExportJobRegistry registry,
        ILogger<Program> logger,
        CancellationToken cancellationToken = default)
    {
        // As in GetResult, a blank ExportId is rejected before the delegate runs.
        var validation = string.IsNullOrWhiteSpace(request.ExportId)
            ? HandlerHelpers.ValidationError("ExportId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, nameof(CancelExport), validation, () =>
        {
            // No lookup is done here, so the response reports Success once RequestCancel returns,
            // whatever that call does with an unknown id.
            registry.RequestCancel(request.ExportId);
            return Task.FromResult<ExportCancelResponse>(new ExportCancelResponse { Success = true });
        }, cancellationToken);
    }

    /// <summary>
    /// Removes the partial job directory after a failed export, skipping it if it does not exist.
    /// IOException and UnauthorizedAccessException are logged as warnings instead of thrown; other
    /// exception types are not caught.
    /// </summary>
    private static void DiscardJobDirectory(string jobDir, ILogger logger)
    {
        try
        {
            if (System.IO.Directory.Exists(jobDir))
                System.IO.Directory.Delete(jobDir, recursive: true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not remove the partial export directory {JobDir}", jobDir);
        }
    }

    /// <summary>
    /// Loads the effective export template by id.
    /// Throws when the id is invalid or the template is not found.
    /// </summary>
    internal static async Task<ExportTemplate> ResolveTemplateAsync(
        IExportTemplateService templates,
        string templateId,
        CancellationToken cancellationToken)
    {
        // The id arrives as a string, unlike the Guid in template requests, so an unparseable
        // value fails with ArgumentException before the service is queried.
        if (!Guid.TryParse(templateId, out var id))
            throw new ArgumentException($"TemplateId '{templateId}' is not a valid template id.");
        var template = await templates.GetTemplateByIdAsync(id, cancellationToken).ConfigureAwait(false);
        return template ?? throw new InvalidOperationException($"Template '{templateId}' not found.");
    }

}
