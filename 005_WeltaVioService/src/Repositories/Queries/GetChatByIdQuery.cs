/*
 * Fetches one chat using the same SELECT and row mapping as the paged chat list, so a chat looks
 * the same from either path. GetCommand first checks the requested column against an allowlist. It
 * then appends that column to the SQL and binds the lookup value as @Id.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Service.Repositories.Queries;

/// <summary>
/// Query implementation for fetching a chat by its primary key.
/// </summary>
public class GetChatByIdQuery : ByIdQuery<ChatDto>
{
    public GetChatByIdQuery(GetChatByIdRequest request) : base(request, GetPagedChatsQuery.BaseQuery) { }

    public override ChatDto MapResult(SqliteDataReader reader) => GetPagedChatsQuery.MapChat(reader);

    public override SqliteCommand GetCommand(SqliteConnection conn) {
        QueryAllowlists.RequireIdColumn(Request.IdColumn);
        var query = GetPagedChatsQuery.BaseQuery + " WHERE v." + Request.IdColumn + " = @Id";
        var command = new SqliteCommand(query, conn);
        command.Parameters.AddWithValue("@Id", Request.Id);
        return command;
    }
}
