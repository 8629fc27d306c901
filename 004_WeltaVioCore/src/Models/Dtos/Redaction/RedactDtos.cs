/*
 * Request records for redaction views: renaming a view, resolving effective redactions for given
 * message ids, and snapshotting a view at export.
 */
using System.Collections.Generic;


namespace WeltaVio.Core.Models.Dtos.Redaction;


public sealed record RenameViewRequestDto(string ViewId, string NewName);


public sealed record ResolveEffectiveRedactionsRequestDto(
   string ViewId,
   IReadOnlyList<string> MessageIds);


public sealed record SnapshotAtExportRequestDto(
   string ViewId,
   string ExportId,
   string BatesRange);
