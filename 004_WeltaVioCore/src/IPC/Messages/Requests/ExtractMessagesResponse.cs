using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Extract Messages response. The finished report is fetched via
/// <see cref="GetExtractionReportRequest"/>.
/// </summary>
[MessageContract]
public class ExtractMessagesResponse : ResponseBase
{
}
