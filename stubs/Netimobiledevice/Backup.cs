// Stand-in for the device library's mobilebackup2 client (see StandInDevices.cs): a backup of a
// stand-in device writes the files its description holds into <backup folder>/<UDID>/ the way a
// device sends them: each file under its SHA-1 name in a two-character folder, a Manifest.db
// listing them, and Info.plist, Manifest.plist and Status.plist.
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;

namespace Netimobiledevice.Backup;

public enum BackupState { New, Finished }

/// <summary>Stages of the device's snapshot, in order; Finished is the last.</summary>
public enum SnapshotState { Waiting, Uploading, Moving, Finished }

public static class BackupSnapshotState
{
    public const SnapshotState SnapshotMoving = SnapshotState.Moving;
}

public static class AtomicFile
{
    /// <summary>Writes a sibling temporary file and moves it over <paramref name="path"/>.</summary>
    public static void WriteAllBytes(string path, byte[] bytes) => StandInDevice.AtomicWrite(path, bytes);
}

/// <summary>Status.plist of a backup folder. Keys it does not model are kept as read.</summary>
public sealed class BackupStatus
{
    private readonly DictionaryNode _plist;

    public BackupStatus() : this(new DictionaryNode()) { }

    private BackupStatus(DictionaryNode plist) => _plist = plist;

    public BackupState BackupState { get; set; }
    public SnapshotState SnapshotState { get; set; }

    public static BackupStatus ParsePlist(DictionaryNode plist, ILogger logger) => new(plist)
    {
        BackupState = Enum.Parse<BackupState>(plist["BackupState"].AsStringNode().Value, ignoreCase: true),
        SnapshotState = Enum.Parse<SnapshotState>(plist["SnapshotState"].AsStringNode().Value, ignoreCase: true),
    };

    public DictionaryNode ToPlist()
    {
        _plist["BackupState"] = new StringNode(BackupState.ToString().ToLowerInvariant());
        _plist["SnapshotState"] = new StringNode(SnapshotState.ToString().ToLowerInvariant());
        return _plist;
    }
}

public sealed class BackupFile(string devicePath, string localPath, long fileSize)
{
    public string DevicePath { get; } = devicePath;
    public string LocalPath { get; } = localPath;
    public long FileSize { get; } = fileSize;
}

public sealed class BackupFileEventArgs(BackupFile? file) : EventArgs
{
    public BackupFile? File { get; } = file;
}

public sealed class StatusEventArgs(string message, BackupStatus? status) : EventArgs
{
    public string Message { get; } = message;
    public BackupStatus? Status { get; } = status;
}

public sealed class BackupStartedEventArgs : EventArgs;

public sealed class BackupResultEventArgs(bool userCancelled, bool deviceDisconnected) : EventArgs
{
    public bool UserCancelled { get; } = userCancelled;
    public bool DeviceDisconnected { get; } = deviceDisconnected;
}

public sealed class Mobilebackup2Service : IDisposable
{
    private readonly LockdownServiceProvider _lockdown;
    private readonly ILogger _logger;

    public Mobilebackup2Service(LockdownServiceProvider lockdown, ILogger logger)
    {
        _lockdown = lockdown ?? throw new ArgumentNullException(nameof(lockdown));
        _logger = logger;
        // Starting a lockdown service needs a paired session.
        _lockdown.RequirePairedSession();
    }

    public event EventHandler? PasscodeRequiredForBackup;
    public event EventHandler<BackupStartedEventArgs>? Started;
    public event EventHandler<BackupFileEventArgs>? FileReceiving;
    public event EventHandler<BackupFileEventArgs>? FileReceived;
    public event ProgressChangedEventHandler? Progress;
    public event EventHandler<StatusEventArgs>? Status;
    public event EventHandler<ErrorEventArgs>? Error;
    public event EventHandler<BackupResultEventArgs>? Completed;

    public TimeSpan PasscodeWaitMax { get; set; }

    /// <summary>Files for which this returns true are kept as empty files (no bytes written).</summary>
    public Func<string, bool>? ShouldDiscardFile { get; set; }

    public Func<CancellationToken, Task<bool>>? PresenceProbe { get; set; }

    /// <summary>Bytes of file data, total time, bytes transferred, time spent on file data.</summary>
    public (long, TimeSpan, long, TimeSpan)? LastBackupThroughputStats { get; private set; }

    /// <summary>
    /// Backs the device up into <paramref name="backupDirectory"/>; a resume keeps the files the
    /// folder already holds and sends the rest.
    /// </summary>
    public async Task Backup(bool fullBackup, bool ignoreTransferErrors, bool performBackupSizeCheck, string backupDirectory,
        bool isResume, CancellationToken cancellationToken)
    {
        await Task.Yield();
        var device = _lockdown.Device;
        var target = Directory.CreateDirectory(Path.Combine(backupDirectory, device.Udid)).FullName;
        var files = Directory.Exists(device.FilesDirectory)
            ? Directory.GetFiles(device.FilesDirectory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray()
            : [];
        var status = new BackupStatus { BackupState = BackupState.New, SnapshotState = SnapshotState.Waiting };
        var statusPlist = status.ToPlist();
        statusPlist["IsFullBackup"] = new BooleanNode(fullBackup);
        statusPlist["Version"] = new StringNode("3.3");
        statusPlist["Date"] = new DateNode(DateTime.UtcNow);
        var clock = Stopwatch.StartNew();
        try
        {
            if (device.PasscodeRequired)
            {
                // The device asks for its passcode before it starts; the stand-in user enters it,
                // or declines, and the device refuses the backup as locked (error 208).
                PasscodeRequiredForBackup?.Invoke(this, EventArgs.Empty);
                if (device.DeclinesPasscode)
                    throw new DeviceLink.DeviceLinkException(
                        "Device refused the backup: <dict><key>ErrorCode</key><integer>208</integer></dict>");
            }
            Started?.Invoke(this, new BackupStartedEventArgs());
            // Info.plist and Manifest.plist are written as the backup starts, as a device does.
            WritePlist(Path.Combine(target, "Info.plist"), InfoPlist(device));
            WritePlist(Path.Combine(target, "Manifest.plist"), new DictionaryNode
            {
                { "IsEncrypted", new BooleanNode(false) },
                { "Version", new StringNode("10.0") },
                { "Date", new DateNode(DateTime.UtcNow) },
                { "Lockdown", new DictionaryNode { { "UniqueDeviceID", new StringNode(device.Udid) } } },
            });
            // The snapshot holds a Manifest.db from the start too: the last backup's, else an empty one.
            if (!File.Exists(Path.Combine(target, "Manifest.db")))
                WriteManifestDb(target, []);
            WriteStatus(target, status, statusPlist, SnapshotState.Uploading, "Uploading files");

            var rows = new List<(string FileId, string Domain, string RelativePath, long Size)>();
            long written = 0;
            var (delayMs, diskFullAfter, dropAfter) =
                (device.Setting("TransferDelayMs") ?? 0, device.Setting("DiskFullAfterFiles"), device.Setting("DropAfterFiles"));
            for (var i = 0; i < files.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (i == dropAfter)
                {
                    device.RemoveSetting("DropAfterFiles");
                    throw new IOException("Unable to read data from the transport connection: Connection reset by peer.",
                        new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionReset));
                }
                if (i == diskFullAfter)
                    throw new IOException("There is not enough space on the disk.", unchecked((int)0x80070070));
                await Task.Delay(delayMs, cancellationToken);
                var relative = Path.GetRelativePath(device.FilesDirectory, files[i]).Replace('\\', '/');
                var slash = relative.IndexOf('/');
                if (slash <= 0)
                    continue;
                var (domain, path) = (relative[..slash], relative[(slash + 1)..]);
                var fileId = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + path)));
                var local = Path.Combine(target, fileId[..2], fileId);
                var devicePath = "/var/mobile/" + path;
                var size = new FileInfo(files[i]).Length;
                if (isResume && File.Exists(local))
                {
                    rows.Add((fileId, domain, path, size));
                    continue;
                }
                var file = new BackupFile(devicePath, local, size);
                FileReceiving?.Invoke(this, new BackupFileEventArgs(file));
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                if (ShouldDiscardFile?.Invoke(devicePath) == true)
                    File.WriteAllBytes(local, []);
                else
                {
                    File.Copy(files[i], local, overwrite: true);
                    written += size;
                }
                rows.Add((fileId, domain, path, size));
                FileReceived?.Invoke(this, new BackupFileEventArgs(file));
                Progress?.Invoke(this, new ProgressChangedEventArgs((i + 1) * 100 / files.Length, null));
            }

            WriteStatus(target, status, statusPlist, SnapshotState.Moving, "Moving snapshot");
            WriteManifestDb(target, rows);
            status.BackupState = BackupState.Finished;
            WriteStatus(target, status, statusPlist, SnapshotState.Finished, "Backup finished");
            LastBackupThroughputStats = (written, clock.Elapsed, written, clock.Elapsed);
            _logger?.LogDebug("stand-in backup of {Udid}: {Count} files, {Bytes} bytes", device.Udid, rows.Count, written);
            Completed?.Invoke(this, new BackupResultEventArgs(false, false));
        }
        catch (OperationCanceledException)
        {
            Completed?.Invoke(this, new BackupResultEventArgs(userCancelled: true, deviceDisconnected: false));
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            Error?.Invoke(this, new ErrorEventArgs(ex));
            throw;
        }
    }

    private void WriteStatus(string target, BackupStatus status, DictionaryNode plist, SnapshotState state, string message)
    {
        status.SnapshotState = state;
        status.ToPlist();
        WritePlist(Path.Combine(target, "Status.plist"), plist);
        Status?.Invoke(this, new StatusEventArgs(message, status));
    }

    private static DictionaryNode InfoPlist(StandInDevice device)
    {
        var info = new DictionaryNode
        {
            { "Unique Identifier", new StringNode(device.Udid) },
            { "Last Backup Date", new DateNode(DateTime.UtcNow) },
        };
        foreach (var (key, name) in new[] { ("DeviceName", "Device Name"), ("ProductType", "Product Type"),
                     ("ProductVersion", "Product Version"), ("SerialNumber", "Serial Number") })
        {
            if (device.GetLockdownValue(null, key) is StringNode value)
                info.Add(name, value);
        }
        return info;
    }

    private static void WritePlist(string path, DictionaryNode plist) =>
        AtomicFile.WriteAllBytes(path, PropertyList.SaveAsByteArray(plist, PlistFormat.Xml));

    private static void WriteManifestDb(string target, List<(string FileId, string Domain, string RelativePath, long Size)> rows)
    {
        var temp = Path.Combine(target, "Manifest.db.tmp");
        File.Delete(temp);
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB);" +
                                 "CREATE TABLE Properties (key TEXT PRIMARY KEY, value BLOB);";
            create.ExecuteNonQuery();
            var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO Files (fileID, domain, relativePath, flags, file) VALUES ($id, $domain, $path, 1, $file)";
            foreach (var row in rows)
            {
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("$id", row.FileId);
                insert.Parameters.AddWithValue("$domain", row.Domain);
                insert.Parameters.AddWithValue("$path", row.RelativePath);
                insert.Parameters.AddWithValue("$file", FileMetadata(row.RelativePath, row.Size));
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        File.Move(temp, Path.Combine(target, "Manifest.db"), overwrite: true);
    }

    /// <summary>The keyed-archive metadata blob of a Files row: its Size, path and mode.</summary>
    private static byte[] FileMetadata(string relativePath, long size) => PropertyList.SaveAsByteArray(new DictionaryNode
    {
        { "$archiver", new StringNode("NSKeyedArchiver") },
        { "$version", new IntegerNode(100000) },
        { "$objects", new ArrayNode
            {
                new StringNode("$null"),
                new DictionaryNode
                {
                    { "Size", new IntegerNode(size) },
                    { "RelativePath", new StringNode(relativePath) },
                    { "Mode", new IntegerNode(0x81A4) },
                },
            }
        },
    }, PlistFormat.Binary);

    public void Dispose()
    {
    }
}

/// <summary>
/// The argument names 001's backup probe calls <see cref="Mobilebackup2Service.Backup"/> with; the
/// folder must exist unless <paramref name="createBackupDirectory"/> is set.
/// </summary>
public static class Mobilebackup2ServiceProbeExtensions
{
    public static async Task Backup(this Mobilebackup2Service service, bool crashReportCopy, bool fullBackup, bool force,
        string backupDirectory, bool createBackupDirectory, CancellationToken cancellationToken)
    {
        if (createBackupDirectory)
            Directory.CreateDirectory(backupDirectory);
        else if (!Directory.Exists(backupDirectory))
            throw new DirectoryNotFoundException($"Backup directory {backupDirectory} does not exist");
        await service.Backup(fullBackup, true, false, backupDirectory, false, cancellationToken);
    }
}
