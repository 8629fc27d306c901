using System.Collections.Generic;

namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// A single attachment entry in the master attachment manifest.
/// </summary>
public record AttachmentListItem(string Filename, string MimeType, long FileSizeBytes);

/// <summary>
/// Resolved layout for the attachment manifest rendered in Pass 2.
/// Null on <see cref="RenderPlan"/> when no attachments were exported.
/// </summary>
public record AttachmentListPlan(IReadOnlyList<AttachmentListItem> Items);
