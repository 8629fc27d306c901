/*
 * Empty reply that carries only the ResponseBase fields.
 */
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

[MessageContract]
public class WipeThumbnailCacheResponse : ResponseBase
{
}
