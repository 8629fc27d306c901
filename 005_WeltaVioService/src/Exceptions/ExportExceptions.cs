using System;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Exceptions;

/// <summary>
/// Exception thrown when attempting to export while a backup is already in progress for that device.
/// </summary>
public class BackupAlreadyInProgressException : Exception
{
    /// <summary>
    /// Kept so handlers can report which device was busy without parsing the message.
    /// </summary>
    public Device Device { get; }

    public BackupAlreadyInProgressException(Device device)
        : base($"A backup is already in progress for device \"{device.DeviceName}\" ({device.Udid})")
    {
        Device = device;
    }

    public BackupAlreadyInProgressException(Device device, string message)
        : base(message)
    {
        Device = device;
    }

    public BackupAlreadyInProgressException(Device device, string message, Exception innerException)
        : base(message, innerException)
    {
        Device = device;
    }
}

/// <summary>
/// Exception thrown when a backup operation times out.
/// </summary>
public class BackupTimeoutException : Exception
{
    public TimeSpan Timeout { get; }
    /// <summary>
    /// Message-building constructors dereference the device, so a null device throws before the
    /// exception exists.
    /// </summary>
    public Device Device { get; }

    // Delegates to Device
    public string DeviceUdid => Device.Udid;

    public BackupTimeoutException(Device device, TimeSpan timeout)
        : base($"Backup operation for device \"{device.DeviceName}\" ({device.Udid}) exceeded timeout of {timeout.TotalHours} hours")
    {
        Device = device;
        Timeout = timeout;
    }

    /// <summary>
    /// The constructor below uses this 2-hour value when no timeout is given.
    /// </summary>
    private const int DEFAULT_TIMEOUT_HOURS = 2;
    public BackupTimeoutException(Device device) : this(device, TimeSpan.FromHours(DEFAULT_TIMEOUT_HOURS))
    {
    }

    /// <summary>
    /// Caller-supplied messages replace the generated text, so they should name the device
    /// themselves.
    /// </summary>
    public BackupTimeoutException(Device device, TimeSpan timeout, string message)
        : base(message)
    {
        Device = device;
        Timeout = timeout;
    }

    public BackupTimeoutException(Device device, TimeSpan timeout, string message, Exception innerException)
        : base(message, innerException)
    {
        Device = device;
        Timeout = timeout;
    }
}

/// <summary>
/// Exception thrown when a device is disconnected during an operation.
/// </summary>
public class DeviceDisconnectedException : Exception
{
    public Device Device { get; }

    // Delegates to Device
    public string DeviceUdid => Device.Udid;

    /// <summary>
    /// The device is required; DeviceUdid dereferences it on every read.
    /// </summary>
    public DeviceDisconnectedException(Device device)
        : base($"Device \"{device.DeviceName}\" ({device.Udid}) was disconnected during operation")
    {
        Device = device;
    }

    public DeviceDisconnectedException(Device device, string message)
        : base(message)
    {
        Device = device;
    }

    public DeviceDisconnectedException(Device device, string message, Exception innerException)
        : base(message, innerException)
    {
        Device = device;
    }
}

/// <summary>
/// Exception thrown when iOS backup table validation fails.
/// </summary>
public class IosTableValidationException : Exception
{
    public IosTableValidationException(string message)
        : base(message)
    {
    }

    public IosTableValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
