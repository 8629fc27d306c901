namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Columns of the device integrity report table.
/// </summary>
internal enum IntegrityColumn
{
    /// <summary>
    /// The order sets the underlying integer values of the report's columns.
    /// </summary>
    Chat,
    Source,
    Extracted,
    Resolved,
    Unresolved,
    Status
}
