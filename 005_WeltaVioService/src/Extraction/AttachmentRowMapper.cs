using Microsoft.Data.Sqlite;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Raw row projection from the unified attachments extraction query. Carries every primitive
/// field needed to build an <see cref="AttachmentHandoff"/>; the service (not the mapper)
/// resolves the MIME type and computes the messages.db-derived fields (date, text, transfer state).
/// </summary>
internal sealed record AttachmentMappingContext(
    long RowId,
    string? Guid,
    string? Filename,
    string? Uti,
    string? MimeType,
    long TotalBytes,
    bool IsSticker,
    string? EmojiImageShortDescription,
    string? MessageGuid,
    long MessageRowId,
    long MessageDate,
    string? MessageText,
    int TransferState,
    int? AssociatedMessageType);

/// <summary>
/// Maps raw sqlite rows to the convergence-protocol shape using the typed extension methods.
/// Demonstrates the Layer-2 conversion helpers (GetRequired, Get&lt;T&gt;) at their natural home.
/// </summary>
internal sealed class AttachmentRowMapper
{
    /// <summary>
    /// Stands in for a null TransferState column so the record can hold a plain int.
    /// </summary>
    private const int NoTransferState = -1;

    public static AttachmentMappingContext ReadRow(SqliteDataReader reader)
    {
        // Only RowId, MessageRowId and MessageDate go through GetRequired; every other column may
        // be null. A null TotalBytes becomes 0 and a null TransferState becomes -1, so 0 bytes and
        // an absent size look the same downstream.
        return new(
            RowId: reader.GetRequired<long>("RowId"),
            Guid: reader.Get<string?>("Guid"),
            Filename: reader.Get<string?>("Filename"),
            Uti: reader.Get<string?>("Uti"),
            MimeType: reader.Get<string?>("MimeType"),
            TotalBytes: reader.Get<long?>("TotalBytes") ?? 0L,
            IsSticker: reader.Get<bool>("IsSticker"),
            EmojiImageShortDescription: reader.Get<string?>("EmojiImageShortDescription"),
            MessageGuid: reader.Get<string?>("MessageGuid"),
            MessageRowId: reader.GetRequired<long>("MessageRowId"),
            MessageDate: reader.GetRequired<long>("MessageDate"),
            MessageText: reader.Get<string?>("MessageText"),
            TransferState: reader.Get<int?>("TransferState") ?? NoTransferState,
            AssociatedMessageType: reader.Get<int?>("AssociatedMessageType"));
    }
}
