using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces.Orchestration;
using System.Text.Json;

namespace WeltaVio.Service.Extensions;

/// <summary>
/// Validates a requested storage location before settings or the pointer file change.
/// Every rejection throws so the whole settings request fails with nothing persisted.
/// </summary>
internal static class StorageRootChangeGate
{
    public static void Verify(string newRoot, bool confirmedNonEmpty, IStateMachineRepository stateMachines)
    {
        // An environment override always wins, so any change made here would have no effect.
        if (StorageRootOverride.ConfiguredRoot() is not null)
        {
            throw new InvalidOperationException(
                "The storage location is currently fixed by the WeltaVio_STORAGE_ROOT environment variable. "
                + "Clear it and restart WeltaVio before changing the location here.");
        }

        // Move-safety: a running backup or extraction would be split across two
        // locations if the storage root changed mid-flight.
        if (stateMachines.GetAllStates().Any(DeviceActivity.IsBusy))
        {
            throw new InvalidOperationException(
                "A backup or extraction is in progress. Wait for it to finish, or cancel it, before changing the storage location.");
        }

        // Writability resolves here, before anything is persisted, so a bad
        // drive or a permission gap is a validation failure.
        VerifyUsable(newRoot);

        // The confirm flag skips only the emptiness check; the writability checks above still run.
        if (!confirmedNonEmpty && ContainsData(newRoot))
        {
            // This is a typed 409 with an error code, so the client can ask the user to confirm
            // and resend with the flag set.
            throw new PreBuiltResultException(
                Microsoft.AspNetCore.Http.Results.Json(new UpdateServiceSettingsResponse
                {
                    Success = false,
                    ErrorCode = "STORAGE_ROOT_NOT_EMPTY",
                    ErrorMessage = "That folder already contains files. Using it could mix this PC's "
                        + "message history with data already there. Choose an empty folder, or confirm "
                        + "to use it anyway.",
                }, statusCode: StatusCodes.Status409Conflict));
        }
    }

    /// <summary>
    /// Proves the folder is creatable and writable by the rights the service is
    /// running under.
    /// </summary>
    private static void VerifyUsable(string root)
    {
        // Relative or drive-relative paths such as "C:data" are rejected before any disk access.
        if (!Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException(
                $"'{root}' must be a full path, starting with a drive letter on this PC.", nameof(root));
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(root);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ArgumentException($"'{root}' is not a valid folder path.", nameof(root));
        }

        // Only one missing level is tolerated: the parent must exist unless the target itself
        // already does. This stops a mistyped path from creating a deep folder tree.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(fullPath));
        if (parent != null && !Directory.Exists(parent) && !Directory.Exists(fullPath))
        {
            throw new ArgumentException(
                $"The folder '{parent}' does not exist. Create it first, then choose it here.", nameof(root));
        }

        try
        {
            Directory.CreateDirectory(fullPath);
            // A unique probe name avoids clobbering a real file and avoids clashes with concurrent
            // checks.
            var probe = Path.Combine(fullPath, $".weltavio-write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            throw new ArgumentException(
                $"WeltaVio cannot write to '{fullPath}'. Choose a folder on a local drive that your account can write to.",
                nameof(root));
        }
    }

    /// <summary>
    /// Presence of any entry counts, not just the store subfolders. A folder that
    /// cannot be read is treated as not empty.
    /// </summary>
    private static bool ContainsData(string root)
    {
        try
        {
            // A root that does not exist yet counts as empty.
            return Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder counts as occupied, so the user must confirm before it is used.
            return true;
        }
    }
}
