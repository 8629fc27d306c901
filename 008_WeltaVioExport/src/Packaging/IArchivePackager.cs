/*
 * Declares an asynchronous packaging step that takes an optional PDF path, a chat name and
 * attachment details, reports phases through an optional progress sink and returns a string.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WeltaVio.Core;
using WeltaVio.Core.Logging;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Packaging;

public interface IArchivePackager
{
    Task<string> PackageAsync(
        string? pdfPath,
        string chatName,
        IReadOnlyList<ExportAttachmentInfo> attachments,
        IProgress<string>? phase,
        CancellationToken ct,
        IReadOnlyDictionary<string, byte[]>? derivativeCache = null,
        string? pdfSourcePath = null);
}
