using System;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// One "(W) message belongs to view" relationship.
/// </summary>
public sealed record RedactionWholeMessageRow(
    string WholeId,
    string ViewId,
    string MessageId,
    DateTime CreatedAt);

/// <summary>
/// Provenance record for an export event, keyed back to the view state it
/// reflects. Immutable at the repo layer. PdfSha256 is empty
/// at insert time and written back once PDF generation completes.
/// </summary>
public sealed record RedactionExportSnapshotRow(
    string SnapshotId,
    string ViewId,
    string ExportId,
    string BatesRange,
    string SnapshotJson,
    string PdfSha256,
    DateTime CreatedAt);

/// <summary>
/// A session-scoped auto-redaction string. The plaintext
/// pattern lives only in EncryptedPattern; the in-memory view's auto_redact_strings
/// list stores String_ID references only.
/// </summary>
public sealed record AutoRedactStringRow(
    string StringId,
    byte[] EncryptedPattern,
    bool WholeWord,
    bool CaseInsensitive,
    DateTime CreatedAt);
