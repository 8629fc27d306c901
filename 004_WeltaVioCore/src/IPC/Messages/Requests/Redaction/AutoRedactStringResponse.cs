/*
 * Reply to AddAutoRedactRequest; AutoRedact is nullable, so callers must handle its absence.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class AutoRedactStringResponse : ResponseBase
{
    public AutoRedactStringDto? AutoRedact { get; set; }
}
