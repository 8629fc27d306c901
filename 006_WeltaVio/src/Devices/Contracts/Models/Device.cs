#pragma warning disable CA1716

using System.Text.Json.Serialization;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.Models
{

    /// <summary>
    /// Every initializer must set the four required identity strings; FromUdid and Empty fill the
    /// unknown ones with "unknown".
    /// </summary>
    public class Device
    {
        public required string Udid { get; set; }
        public required string DeviceName { get; set; }
        public required string DeviceModel { get; set; }
        public required string ProductVersion { get; set; }
        public DateTime ConnectedAt { get; set; }
        public bool? IsPaired { get; set; }
        public bool? IsTrusted { get; set; }
        public DateTime? LastBackupTime { get; set; }
        public string? BackupPath { get; set; }
        public string? DatabasePath { get; set; }
        public string? SerialNumber { get; set; }
        public int? BatteryLevel { get; set; }
        /// <summary>
        /// How the host reaches the device: over the serial cable (<see cref="DeviceTransport.Usb"/>),
        /// over the local network once wireless sync is enabled (<see cref="DeviceTransport.WiFi"/>),
        /// or unknown.
        /// </summary>
        public DeviceTransport Transport { get; set; }
        /// <summary>
        /// This and the other JsonIgnore members are left out of JSON, so a deserialized Device has
        /// them at their defaults.
        /// </summary>
        [JsonIgnore]
        public DeviceConnectivity Connectivity { get; set; }
        [JsonIgnore]
        public WirelessSyncStatus WirelessSyncStatus { get; set; }
        /// <summary>
        /// The Wi-Fi interface's 6-byte MAC address, if one was reported. Not serialized.
        /// </summary>
        [JsonIgnore]
        public byte[]? NetworkAddress { get; set; }
        /// <summary>
        /// Builds a new instance per call; only the UDID is real, and every optional member stays
        /// null or default.
        /// </summary>
        public static Device FromUdid(string udid) { return new Device
        {
            Udid = udid,
            DeviceName = "unknown",
            DeviceModel = "unknown",
            ProductVersion = "unknown",
        }; }


        /// <summary>
        /// Created once and the same instance is returned on every access, unlike FromUdid.
        /// </summary>
        public static Device Empty { get; } =  new Device
        {
            Udid = string.Empty,
            DeviceName = "unknown",
            DeviceModel = "unknown",
            ProductVersion = "unknown",
        };
    }
}
