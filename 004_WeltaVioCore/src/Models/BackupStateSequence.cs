using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Models;

/// <summary>
/// Canonical step sequence for the CLI progress bar. Extraction states collapse to
/// <see cref="DeviceState.ExtractingSource"/> so a user perceives one "Extracting" step.
///
/// <para>
/// The bar displays <see cref="BackupStepCount"/> as its denominator.
/// </para>
/// </summary>
public static class BackupStateSequence
{
    public static readonly IReadOnlyList<DeviceState> Order = new[]
    {
        DeviceState.PreparingBackup,
        DeviceState.PreparingDevice,
        DeviceState.ExtractingSource,
        DeviceState.BackingUpToDestination,
        DeviceState.VerifyingBackup,
        DeviceState.OptimizingStorage,
        DeviceState.BackupCompleted,
    };

    /// <summary>
    /// Extraction and completion are not backup steps, so this gives 5 of the 7 states in Order.
    /// </summary>
    public static int BackupStepCount => Order.Count(IsBackupState);

    public static int TotalStateCount => Order.Count;

    public static string LabelFor(DeviceState state) => state switch
    {
        DeviceState.Idle => "Idle",
        DeviceState.PreparingBackup => "Preparing backup",
        DeviceState.WaitingForPasscode => "Waiting for passcode",
        DeviceState.PreparingDevice => "Preparing",
        >= DeviceState.ExtractingSource and < DeviceState.ExtractionCompleted => "Extracting",
        DeviceState.ExtractionCompleted => "Extraction complete",
        DeviceState.BackingUpToDestination => "Backing up",
        DeviceState.VerifyingBackup => "Finalizing",
        DeviceState.OptimizingStorage => "Optimizing storage",
        DeviceState.BackupCompleted => "Backup complete",
        DeviceState.Cancelled => "Cancelled",
        DeviceState.Error => "Error",
        _ => "Idle"
    };

    /// <summary>
    /// Position in <see cref="Order"/> for <paramref name="state"/>. Extraction states map to
    /// the <see cref="DeviceState.ExtractingSource"/> slot. Returns <c>-1</c> for
    /// <see cref="DeviceState.ExtractionCompleted"/> and for states outside the sequence.
    /// </summary>
    public static int IndexFor(DeviceState state)
    {
        // Checked first because IsExtractionState includes ExtractionCompleted, which would
        // otherwise map to the ExtractingSource slot.
        if (state == DeviceState.ExtractionCompleted)
            return -1;

        var normalized = IsExtractionState(state) ? DeviceState.ExtractingSource : state;
        for (var i = 0; i < Order.Count; i++)
        {
            if (Order[i] == normalized) return i;
        }

        return -1;
    }

    /// <summary>
    /// How many steps should show as completed for the current state.
    /// </summary>
    public static int CompletedCountFor(DeviceState state)
    {
        // The index equals the number of steps before this one; for example VerifyingBackup at
        // index 4 shows 4 done.
        var index = IndexFor(state);
        // BackupCompleted is in Order at index 6, so it returns here and its case in the switch
        // below is never reached.
        if (index >= 0) return index;

        // BackupCompleted reports all backup steps done; ExtractionCompleted reports the
        // full sequence length.
        return state switch
        {
            DeviceState.BackupCompleted => BackupStepCount,
            DeviceState.ExtractionCompleted => TotalStateCount,
            _ => 0,
        };
    }

    private static bool IsExtractionState(DeviceState state)
    {
        // Upper bound is inclusive, so ExtractionCompleted also counts as an extraction state.
        return state >= DeviceState.ExtractingSource && state <= DeviceState.ExtractionCompleted;
    }

    private static bool IsBackupState(DeviceState state) => state switch
    {
        DeviceState.PreparingBackup => true,
        DeviceState.PreparingDevice => true,
        DeviceState.BackingUpToDestination => true,
        DeviceState.VerifyingBackup => true,
        DeviceState.OptimizingStorage => true,
        _ => false
    };

}
