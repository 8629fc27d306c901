namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Base for requests that query a device's data.
/// </summary>
public class DeviceQueryRequest : RequestBase
{
    /// <summary>
    /// Raw filter text passed through to the device query; it is not validated here.
    /// </summary>
    public string? WhereClause { get; set; }

    public string? SearchFilter { get; set; }
}
