namespace WeltaVio.Core.Interfaces.Export;

/// <summary>
/// Thrown by <see cref="WeltaVio.Core.Services.Export.ExportService"/> when
/// <see cref="IExportEntitlement.IsExportAllowedAsync"/> denies an export.
/// </summary>
public sealed class ExportNotAllowedException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message; callers catch it as InvalidOperationException too, since it derives
    /// from that type.
    /// </summary>
    public ExportNotAllowedException(string message) : base(message)
    {
    }
}
