/*
 * Gives each request a fresh Guid, kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace WeltaVio.Core.IPC.Messages;

public abstract class RequestBase : MessageBase
{
    [JsonIgnore]
    public Guid RequestId { get; internal set; } = Guid.NewGuid();
}
