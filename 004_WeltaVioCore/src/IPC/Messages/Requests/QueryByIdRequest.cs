namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Device query for a single row, addressed by an id column and its value.
/// </summary>
public class QueryByIdRequest : DeviceQueryRequest
{
    /// <summary>
    /// Both the column and the value must be supplied; there is no parameterless constructor, so a
    /// deserializer has to bind through this one.
    /// </summary>
    public QueryByIdRequest(string idColumn, string id)
    {
        IdColumn = idColumn;
        Id = id;
    }

    public string IdColumn { get; set; }

    public string Id { get; set; }
}
