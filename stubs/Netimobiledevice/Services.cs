// Stand-in for the device library's device-link and app-listing services (see StandInDevices.cs).
using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;

namespace Netimobiledevice.DeviceLink
{
    public class DeviceLinkException(string message) : Exception(message);
}

namespace Netimobiledevice.InstallationProxy
{
    public sealed class InstallationProxyService : IDisposable
    {
        private readonly LockdownServiceProvider _lockdown;

        public InstallationProxyService(LockdownServiceProvider lockdown, ILogger logger)
        {
            _lockdown = lockdown ?? throw new ArgumentNullException(nameof(lockdown));
            _lockdown.RequirePairedSession();
        }

        /// <summary>The apps the device description lists, each with only the requested keys.</summary>
        public Task<ArrayNode> Browse(DictionaryNode options, ArrayNode attributes, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var wanted = attributes.OfType<StringNode>().Select(a => a.Value).ToHashSet(StringComparer.Ordinal);
            var result = new ArrayNode();
            foreach (var app in _lockdown.Device.Apps().OfType<DictionaryNode>())
            {
                var entry = new DictionaryNode();
                foreach (var (key, value) in app.Where(kv => wanted.Count == 0 || wanted.Contains(kv.Key)))
                    entry.Add(key, value);
                result.Add(entry);
            }
            return Task.FromResult(result);
        }

        public void Dispose()
        {
        }
    }
}

namespace Netimobiledevice.NotificationProxy
{
    /// <summary>Named by the service's semaphore guard only; the stand-in holds no session gate.</summary>
    public sealed class NotificationProxyService;
}
