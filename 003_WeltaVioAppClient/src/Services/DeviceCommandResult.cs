namespace WeltaVio.App.Client.Services;

/// <summary>
/// Result of a device command.
/// </summary>
/// <param name="Success">Whether the accelerator reported success.</param>
/// <param name="ErrorMessage">Accelerator-supplied failure reason.</param>
public sealed record DeviceCommandResult(bool Success, string? ErrorMessage)
{
    /// <summary>Shared success value for commands that only acknowledge.</summary>
    internal static DeviceCommandResult Ok { get; } = new(true, null);

    /// <summary>Creates a failure carrying the accelerator-supplied reason.</summary>
    internal static DeviceCommandResult Fail(string? errorMessage) => new(false, errorMessage);
}
