using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Seeds a request-scoped <see cref="IServiceScope"/> with the device
    /// context required by the repositories, which route every read through
    /// <see cref="IDeviceContextAccessor"/>.
    /// </summary>
    /// <remarks>
    /// Background decoders run outside an HTTP request, so
    /// <c>DeviceContextMiddleware</c> never fires. Without this seeding step
    /// the repository throws <see cref="System.InvalidOperationException"/>
    /// the moment a DI scope tries to resolve it.
    /// </remarks>
    internal static class DecoderScopeContext
    {
        /// <summary>
        /// Has to be called on every new scope before any repository is resolved from it; the
        /// context is set on the scope's own accessor instance.
        /// </summary>
        public static void Seed(IServiceScope scope, string udid)
        {
            var accessor = scope.ServiceProvider.GetRequiredService<IDeviceContextAccessor>();
            var paths = scope.ServiceProvider.GetRequiredService<IDevicePathResolver>();

            // Only Udid and DatabasePath come from the request; the name, model and version are
            // fixed labels for background work.
            accessor.Current = new DeviceContext
            {
                Device = new Device
                {
                    Udid = udid,
                    DatabasePath = paths.GetDatabasePath(udid),
                    DeviceName = "Background",
                    DeviceModel = "ThumbnailDecoder",
                    ProductVersion = "Unknown",
                },
                // Options is consulted by the write-guard paths only — the
                // decoders never write, so leaving it null is safe and avoids
                // needing to load per-device mutation settings here.
                Options = null,
            };
        }
    }
}
