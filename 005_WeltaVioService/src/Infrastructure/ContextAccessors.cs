using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// The request's device context, set by <c>DeviceContextEndpointFilter</c>. Registered scoped, so each
/// request (and each state-machine scope) has its own; null until set.
/// </summary>
public sealed class DeviceContextAccessor : IDeviceContextAccessor
{
    public DeviceContext Current { get; set; } = null!;
}

/// <summary>
/// The request's client self-identification, set by <c>ClientTypeContextEndpointFilter</c>; scoped like
/// <see cref="DeviceContextAccessor"/>, null until set.
/// </summary>
public sealed class ClientTypeContextAccessor : IClientTypeContextAccessor
{
    public ClientTypeContext Current { get; set; } = null!;
}
