using System;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Forwards an error raised in a client to the service.
/// </summary>
[MessageContract(ResponseType = typeof(ReportClientErrorResponse), Version = "1.0.0")]
public class ReportClientErrorRequest : RequestBase
{
    /// <summary>
    /// Every field is optional, because clients may report errors with partial detail.
    /// </summary>
    public string? ExceptionType { get; set; }

    public string? Message { get; set; }

    public string? StackTrace { get; set; }

    public string? Source { get; set; }

    /// <summary>
    /// Client-side clock, which may differ from the service's own log time.
    /// </summary>
    public DateTime? ClientTimestampUtc { get; set; }
}

public class ReportClientErrorResponse : ResponseBase
{
}
