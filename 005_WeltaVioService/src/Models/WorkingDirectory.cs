namespace WeltaVio.Service.Models;

/// <summary>
/// Working directory for device extraction.
/// </summary>
/// <remarks>
/// All files needed for extraction are located in a temporary working directory.
/// The working directory is automatically cleaned up when disposed.
/// </remarks>
public sealed class WorkingDirectory : IDisposable
{
    /// <summary>
    /// Guards against deleting the directory more than once when Dispose is called repeatedly.
    /// </summary>
    private bool _disposed;

    /// <summary>Path to the working directory.</summary>
    public required string Path { get; init; }

    /// <summary>Path to sms.chatstorage.sqlite database.</summary>
    public required string ChatStoragePath { get; init; }

    /// <summary>Path to AddressBook.sqlitedb database.</summary>
    public required string AddressBookPath { get; init; }

    /// <summary>Path to AddressBook images directory (optional, may not exist in all backups).</summary>
    public string? AddressBookImagesPath { get; init; }

    /// <summary>Path to call_history.storedata database (optional, unencrypted Apple Core Data).</summary>
    public string? CallHistoryPath { get; init; }

    /// <summary>When working directory was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Deletes the whole working directory tree, including the copied databases, as soon as it is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // A directory that is already gone is not an error; the object is still marked disposed.
        if (Directory.Exists(Path))
        {
            try
            {
                // Any failure, such as a locked file, is swallowed, so files may be left behind
                // and Dispose never throws.
                Directory.Delete(Path, recursive: true);
            }
            catch
            {
                // Best effort cleanup
            }
        }

        _disposed = true;
    }
}
