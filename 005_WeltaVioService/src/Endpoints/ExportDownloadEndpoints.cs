/*
 * Serves a completed export's output by id. Unknown jobs, jobs that are not Complete and jobs
 * without an output path all get 404. A folder output, as written by batch exports, is zipped into
 * a service temp file that is deleted when the response is disposed. A single-file output is
 * streamed as is, with its stored content type and name. Both paths send nosniff and allow range
 * requests.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using WeltaVio.Service.Export;
using Shared.Environment;

namespace WeltaVio.Service.Endpoints;

public static class ExportDownloadEndpoints
{
    private const string NoSniffHeader = "X-Content-Type-Options";
    private const string NoSniffValue = "nosniff";
    private const string ZipContentType = "application/zip";

    public static WebApplication MapExportDownloadEndpoints(this WebApplication app)
    {
        app.MapGet("/api/export/artifact/{exportId}", ServeArtifact)
            .RequireAuthorization()
            .WithName("ExportArtifactDownload");

        return app;
    }

    internal static IResult ServeArtifact(string exportId, HttpContext ctx, ExportJobRegistry registry)
    {
        var job = registry.Get(exportId);
        // A Running or Failed job gets the same 404 as an unknown id.
        if (job is null || job.Status != ExportJobStatus.Complete || string.IsNullOrWhiteSpace(job.OutputPath))
        {
            return Results.NotFound();
        }

        var rawPath = job.OutputPath!;
        ctx.Response.Headers[NoSniffHeader] = NoSniffValue;

        if (Directory.Exists(rawPath))
        {
            // Build the zip in temp and clean up after the response finishes.
            var tempDir = EnvironmentalTruth.TempRootFor("export", TempScope.Service);
            Directory.CreateDirectory(tempDir);
            // The zip name depends only on the export id, so repeated downloads reuse one path.
            // Any existing file is deleted first because CreateFromDirectory throws when the
            // destination exists.
            var zipPath = Path.Combine(tempDir, $"weltavio-export-{exportId}.zip");
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            ZipFile.CreateFromDirectory(rawPath, zipPath);

            // Disposal runs after the response completes, so the zip is removed only once it has
            // been sent.
            ctx.Response.RegisterForDispose(new TempFileCleanup(zipPath));
            return Results.File(
                zipPath,
                contentType: ZipContentType,
                fileDownloadName: EnsureZipName(job.SuggestedFileName),
                enableRangeProcessing: true);
        }

        // The job can be Complete while its file is already gone from disk.
        if (!File.Exists(rawPath))
        {
            return Results.NotFound();
        }

        return Results.File(
            rawPath,
            contentType: job.ContentType,
            fileDownloadName: job.SuggestedFileName,
            enableRangeProcessing: true);
    }

    /// <summary>
    /// For example, "chats" becomes "chats.zip", "Chats.ZIP" stays unchanged and a blank name
    /// becomes "export.zip".
    /// </summary>
    private static string EnsureZipName(string suggested)
    {
        if (string.IsNullOrWhiteSpace(suggested))
        {
            return "export.zip";
        }
        return suggested.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? suggested : suggested + ".zip";
    }

    /// <summary>
    /// Only IOException is caught during deletion; any other exception propagates out of Dispose.
    /// </summary>
    private sealed class TempFileCleanup : IDisposable
    {
        private readonly string path;
        public TempFileCleanup(string path) => this.path = path;

        public void Dispose()
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
