namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>The kind of storage path the client may ask the service to reveal in the file manager.</summary>
public enum StoragePathKind
{
    /// <summary>
    /// Zero selects a directory, so an unset kind never reveals a single file.
    /// </summary>
    Directory = 0,
    ConfigurationFile = 1,
    LogFile = 2,
    Folder = Directory, Configuration = ConfigurationFile, Log = LogFile
}
