using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Ambient per-request carrier of the connected IPC client's self-identification, so nested repository and service calls see the live client's type.
/// </summary>
public interface IClientTypeContextAccessor
{
    /// <summary>
    /// Set once per request so nested calls read the connected client's type without passing it.
    /// </summary>
    ClientTypeContext Current { get; set; }
}
