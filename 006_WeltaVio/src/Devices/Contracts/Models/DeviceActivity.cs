/*
 * Classifies a DeviceState as busy or not, so callers can tell whether a backup or extraction is
 * underway.
 */
#pragma warning disable CA1716

namespace WeltaVio.Devices.Contracts.Models
{

    public static class DeviceActivity
    {
        /// <summary>
        /// Idle, terminal and unlisted states give false. The extraction phases match as a range,
        /// so any state whose enum value falls between Extracting_Initializing and
        /// Extracting_Finalizing counts as busy.
        /// </summary>
        public static bool IsBusy(DeviceState state) => state switch
        {
            DeviceState.Idle or
            DeviceState.Cancelled or
            DeviceState.Backup_Complete or
            DeviceState.Extracting_Complete or
            DeviceState.Error => false,
            DeviceState.Backup_Initializing or
            DeviceState.Backup_WaitingForPasscode or
            DeviceState.Backup_Preparing or
            DeviceState.Backup_InProgress or
            DeviceState.Backup_Finalizing or
            DeviceState.Backup_OptimizingStorage => true,
            >= DeviceState.Extracting_Initializing and <= DeviceState.Extracting_Finalizing => true,
            _ => false,
        };
    }
}
