/*
 * Carries one backup run's record: its identifier, transport medium, start and end times, outcome,
 * size, file count and error text, with no behavior of its own.
 */
using System;

namespace WeltaVio.Devices.Contracts.Models.Dtos
{
    public class BackupHistoryDto
    {
        /// <summary>
        /// Starts as an empty string rather than null, so readers get a non-null value before it is
        /// assigned.
        /// </summary>
        public string BackupId { get; set; } = string.Empty;
        public WeltaVio.Devices.Contracts.Transport.DeviceTransport Medium { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool Success { get; set; }
        public string? Type { get; set; }
        
        public long BackupSizeBytes { get; set; }
        public int FilesBackedUp { get; set; }
        public string? ErrorMessage { get; set; }

        public long RestingFootprintBytes { get; set; }
    }
}
