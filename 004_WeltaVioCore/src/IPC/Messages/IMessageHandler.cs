/*
 * One async method turns a RequestBase-derived request and the caller's ClientContext into a
 * ResponseBase-derived response.
 */
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
namespace WeltaVio.Core.IPC.Messages;

public interface IMessageHandler<TRequest, TResponse>
    where TRequest : RequestBase
    where TResponse : ResponseBase
{

    Task<TResponse> HandleAsync(TRequest request, ClientContext clientContext, CancellationToken cancellationToken = default);
}
