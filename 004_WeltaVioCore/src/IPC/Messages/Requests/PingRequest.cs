using System;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Liveness check against the service.
/// </summary>
[MessageContract]
public class PingRequest : RequestBase
{
}

[MessageContract]
public class PingResponse : ResponseBase
{
    /// <summary>
    /// Time at which the service answered, letting the client confirm the reply is fresh.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
