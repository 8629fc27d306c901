using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Dev-tooling — wipes every auto-redact (whole-string and scoped rows,
/// plus their glosses) without creating any new ones, for demo/debug testing that
/// needs a clean slate.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class ResetDemoAutoRedactsRequest : RequestBase
{
}
