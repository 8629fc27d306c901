using WeltaVio.Core.Attributes;
using WeltaVio.Core.Json;

namespace WeltaVio.Core.IPC.Messages.Requests
{
    /// <summary>
    /// Reports the service status and connected device count.
    /// </summary>
    [MessageContract]
    public class GetStatusResponse : ResponseBase
    {
        /// <summary>
        /// Zero is a valid count when the service runs with no device connected.
        /// </summary>
        public int DeviceCount { get; set; }

        /// <summary>
        /// Empty by default; ping/status can succeed against a stale service, so this alone is not
        /// proof the typed requests will work.
        /// </summary>
        public string Status { get; set; } = string.Empty;

        public string? ServiceVersion { get; set; }

        /// <summary>
        /// Absolute path of the installed service's content root (the deploy directory).
        /// Reported so a client can recognize that it has a request in flight against a service
        /// that has been torn down — see the v2.1.1 install breakage, where a stale pre-2.0
        /// service answered ping/status happily but failed every typed v2 request.
        /// </summary>
        public string? ServiceContentRoot { get; set; }
    }
}
