namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     Returns true when diagnostic logging is enabled.
/// </summary>
public delegate bool DiagnosticLoggingGate();
