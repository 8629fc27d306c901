/*
 * Turns the current row of a SqliteDataReader into a MessageMappingContext by reading named
 * columns, one per constructor argument. The reader must already be positioned on a row. RowId and
 * Date go through GetRequired, while all other columns use Get with nullable types where the value
 * may be absent.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.Extraction;

internal sealed class MessageRowMapper
{
    /// <summary>
    /// Column names passed here must match the names the query selects.
    /// </summary>
    public static MessageMappingContext ReadRow(SqliteDataReader reader)
    {
        // Arguments are positional, so their order must follow the constructor's parameters;
        // swapping two same-typed columns such as ChatGuid and ChatIdentifier would still compile
        // but fill the wrong fields.
        return new MessageMappingContext
        (
            reader.GetRequired<long>("RowId"),
            reader.Get<string>("Guid"),
            reader.Get<string?>("Text"),
            reader.Get<long?>("HandleId"),
            reader.Get<string?>("HandleIdentifier"),
            reader.Get<string?>("Service"),
            reader.GetRequired<long>("Date"),
            reader.Get<bool>("IsFromMe"),
            reader.Get<bool>("IsRead"),
            reader.Get<long?>("DateRead"),
            reader.Get<long?>("ChatId"),
            reader.Get<string?>("ChatGuid"),
            reader.Get<string?>("ChatIdentifier"),
            reader.Get<string?>("ThreadOriginatorGuid"),
            reader.Get<string?>("ThreadOriginatorPart"),
            reader.Get<bool>("IsAudioMessage"),
            reader.Get<int?>("ItemType"),
            reader.Get<string?>("AssociatedMessageGuid"),
            reader.Get<int?>("AssociatedMessageType"),
            reader.Get<string?>("ExpressiveSendStyleId"),
            reader.Get<string?>("BalloonBundleId"),
            reader.Get<long?>("DateEdited"),
            reader.Get<byte[]?>("AttributedBody"),
            reader.Get<byte[]?>("MessageSummaryInfo"),
            reader.Get<string?>("GroupTitle"),
            reader.Get<int?>("GroupActionType"),
            reader.Get<string?>("OtherHandle"),
            reader.Get<byte[]?>("PayloadData"),
            reader.Get<int?>("ScheduleType"),
            reader.Get<int?>("ScheduleState"),
            reader.Get<long?>("DeleteDate")
        );
    }
}
