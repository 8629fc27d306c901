/*
 * Starts a batch PDF export of several chats from one device and returns at once with the new
 * export id. After the entitlement check, it resolves the template and the effective render gates,
 * creates a job folder and registers a Running job. It then hydrates each chat in turn and passes
 * them all to the engine, which writes into that folder. On success the job is marked Complete
 * with the folder as its output, which the download endpoint later zips. On any exception the job
 * is marked Failed and the exception is rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export;
using WeltaVio.Service.Export;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using ExportProgress = WeltaVio.Core.Models.Export.ExportProgress;

namespace WeltaVio.Service.Endpoints;

internal static class ExportBatchEndpoints
{
    public static Task<IResult> StartBatchExport(
        WebBatchExportRequest request,
        ExportRequestHydrator hydrator,
        IExportTemplateService templates,
        IEntitlementService entitlements,
        PdfExportEngine engine,
        ExportJobRegistry registry,
        ExportOutputPathResolver paths,
        IDeviceContextAccessor deviceContext,
        IArtifactGenerationRecorder recorder,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        var validation = ExportRequestValidator.ValidateBatch(request, deviceContext);

        return HandlerInvoker.RunAsync(logger, nameof(StartBatchExport), validation, async () =>
        {
            // This check runs inside the handler body and throws before any job folder or registry
            // entry is created, so a refused request leaves nothing behind.
            if (!entitlements.BatchExportEnabled)
            {
                throw new InvalidOperationException("Batch export requires a WeltaVio Complete subscription.");
            }

            var template = await ExportEndpoints.ResolveTemplateAsync(templates, request.TemplateId, cancellationToken).ConfigureAwait(false);
            // The requested gates are combined with the entitlements; the result drives rendering
            // and also decides whether a legal-artifact record is written after completion.
            var gates = ExportGatePolicy.ResolveEffectiveGates(request.Gates, entitlements);

            // Format "D" gives the hyphenated 36-character GUID; it is the registry key and is
            // passed with the device to EnsureJobDirectory.
            var exportId = Guid.NewGuid().ToString("D");
            var jobDir = paths.EnsureJobDirectory(request.DeviceUdid, exportId);
            // Folder mode is used for the name because a batch is always downloaded as a zip of
            // its job folder.
            var suggestedFileName = ExportOutputPathResolver.SuggestedFileNameFor(template.Name, ExportOutputMode.Folder);
            var job = new ExportJobState
            {
                ExportId = exportId,
                DeviceUdid = request.DeviceUdid,
                Mode = request.BatchMode.ToString(),
                ContentType = "application/zip",
                SuggestedFileName = suggestedFileName,
                Status = ExportJobStatus.Running
            };
            // The job is registered before any work starts; from here on, hydration and the engine
            // use the job's CancellationSource token, not the request's cancellationToken.
            registry.TryRegister(job);

            IReadOnlyList<ExportResult> results;
            try
            {
                // Conversations are hydrated one at a time under the job's token, so a cancelled job
                // stops before materializing the remaining conversations.
                var conversations = new List<SingleConversationExport>(request.ChatIds.Count);
                foreach (var chatId in request.ChatIds)
                {
                    conversations.Add(await hydrator.HydrateConversationAsync(
                        request.DeviceUdid, chatId, template, request.ViewId,
                        null, null, cancellationToken: job.CancellationSource.Token).ConfigureAwait(false));
                }
                var batch = new BatchExportRequest
                {
                    Conversations = conversations,
                    Template = template,
                    OutputFolder = jobDir,
                    OutputMode = request.BatchMode,
                    ExportId = exportId,
                    RenderGates = gates
                };

                // No progress sink is passed, so the batch reports nothing until it finishes.
                results = await engine.ExportBatchAsync(batch, progress: null, job.CancellationSource.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // As for a single export: a failed or cancelled job ends Failed (or stays Cancelled)
                // instead of Running.
                registry.SetFailed(exportId, ex is OperationCanceledException ? "The export was cancelled." : ex.Message);
                throw;
            }

            // If the engine returns an empty list, a result for jobDir is built with no render
            // failures and a count of 0; otherwise the first result is used.
            var primary = results.Count > 0
                ? results[0]
                : new ExportResult(jobDir, Array.Empty<RenderFailure>(), 0);
            // The whole job folder is recorded: download zips every file the batch wrote.
            registry.SetComplete(exportId, jobDir, primary);

            // Recorded only after the artifact is written, under CancellationToken.None so a
            // late cancellation cannot undo the record for a completed artifact.
            if (gates.IncludesLegalArtifacts)
            {
                // The record is stamped with the current UTC time.
                await recorder.RecordAsync(DateTime.UtcNow, CancellationToken.None).ConfigureAwait(false);
            }

            // Mode is the BatchMode name produced by ToString when the job was created.
            return new ExportStartResponse
            {
                Success = true,
                ExportId = exportId,
                Mode = job.Mode,
                SuggestedFileName = suggestedFileName,
                ContentType = "application/zip"
            };
        }, cancellationToken);
    }
}
