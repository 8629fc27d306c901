/*
 * Holds, in one immutable positional record, the raw values used to map a single message: its row
 * and guid identifiers, sender handle, long-valued timestamps, chat linkage, reply and association
 * references, and byte-array payloads.
 */
using WeltaVio.Core;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Record equality compares every field, but the byte[] members compare by reference, so two
/// contexts with equal bytes in distinct arrays are unequal.
/// </summary>
internal sealed record MessageMappingContext(
    long RowId,
    string? Guid,
    string? Text,
    long? HandleId,
    string? HandleIdentifier,
    string? Service,
    long Date,
    bool IsFromMe,
    bool IsRead,
    long? DateRead,
    long? ChatId,
    string? ChatGuid,
    string? ChatIdentifier,
    string? ThreadOriginatorGuid,
    string? ThreadOriginatorPart,
    bool IsAudioMessage,
    int? ItemType,
    string? AssociatedMessageGuid,
    int? AssociatedMessageType,
    string? ExpressiveSendStyleId,
    string? BalloonBundleId,
    long? DateEdited,
    byte[]? AttributedBody,
    byte[]? MessageSummaryInfo,
    string? GroupTitle,
    int? GroupActionType,
    string? OtherHandle,
    byte[]? PayloadData,
    int? ScheduleType,
    int? ScheduleState,
    long? DeleteDate);
