using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Diagnostics;

// The Windows media-type probe uses WMI, which is supported only on Windows; off
// Windows the capture degrades to "unknown" rather than calling into WMI.
#pragma warning disable CA1416

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Captures the SQLite extraction engine's declared environment so both rip sides
/// carry the same record of what the engine was. Storage media are probed with
/// <see cref="System.IO.DriveInfo"/> and, on Windows, WMI; other reads need none.
/// </summary>
public sealed class DatabaseEnvironmentCapture
{
    private readonly ILogger logger;

    /// <summary>Declared PRAGMA values, checked against the live connection.</summary>
    private static readonly (string Pragma, string Declared)[] DeclaredPragmas =
    [
        ("journal_mode", "WAL"),
        ("synchronous", "NORMAL"),
        ("cache_size", "-65536"),
        ("temp_store", "MEMORY"),
    ];

    /// <summary>
    /// The shapes the extraction engine writes, declared because the engine batches
    /// in application code rather than holding one transaction per write.
    /// </summary>
    public static readonly TransactionShape[] ExtractionTransactions =
    [
        new("Message", 1000, "per-batch", 1),
        new("Chat", 1000, "all-batches", 1),
        new("Contact", 1000, "all-batches", 1),
        new("Attachment", 1000, "per-batch", 1),
        new("ChatContact", 1000, "all-batches", 1),
    ];

    /// <summary>
    /// The hot statements the engine reads at runtime. The explain is diagnostic, run once
    /// at startup only when the engine log is verbose: SQLite reports a statement's plan at
    /// preparation time, so binding placeholders to dummy values gives the same plan the real
    /// parameters produce. Only the placeholders actually present get bound; the planner does
    /// not inspect the literal value.
    /// </summary>
    private static readonly (string Name, string Sql)[] HotStatements =
    [
        (
            "messages-by-chat",
            """
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE ChatId = @ChatId AND IsDeleted = 0
        ORDER BY MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    """
        ),
        (
            "search-messages",
            """
        SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content, m.MessageDate, m.IsSent, m.IsIMessage, m.IsRead, m.DateRead, m.IsDeleted, m.DeletedAt, m.CreatedAt, m.UpdatedAt, m.AttributedBody, m.DecodedText, m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.IosGuid, m.ThreadOriginatorGuid, m.ThreadOriginatorPart, m.IsAudioMessage, m.MessageType, m.AttachmentCount, m.AttachmentPreview, m.ExpressiveSendStyleId, m.BalloonBundleId, m.PayloadData, m.DateEdited, m.IsEdited, m.IsUnsent, m.IsSentBySiri, m.ServiceType, m.GroupEventType, m.GroupEventData, m.ReactionSummary, m.ReplyToContent, m.ReplyToSenderName, m.ReplyToSenderContactId, m.EditHistory, m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl, m.IsScheduled, m.ScheduledSendTime, m.PollData
        FROM Messages m
        INNER JOIN Messages_fts fts ON m.MessageId = fts.MessageId
        WHERE Messages_fts MATCH @Query AND m.IsDeleted = 0
        ORDER BY m.MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    """
        ),
        (
            "attachments-by-message",
            """
        SELECT AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType, Width, Height, RotatedWidth, RotatedHeight, Rotation, IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    """
        ),
    ];

    public DatabaseEnvironmentCapture(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Captures a snapshot from a live extraction connection.
    /// </summary>
    /// <param name="connection">An open connection to the extraction database.</param>
    /// <param name="storageRoot">The configured extraction storage root.</param>
    /// <param name="cancellationToken">A token cancelling the reads.</param>
    /// <returns>The captured engine environment.</returns>
    public async Task<DatabaseEnvironmentSnapshot> CaptureAsync(
        SqliteConnection connection,
        string storageRoot,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The probe is built per capture and reads package identity first, because both the
        // storage-root probe and the known-root probes take that identity as input.
        var virtualizationProbe = new WriteVirtualizationProbe(logger);
        var packageIdentity = virtualizationProbe.ReadPackageIdentity();
        var snapshot = new DatabaseEnvironmentSnapshot
        {
            PackageIdentity = packageIdentity,
            WriteVirtualization = virtualizationProbe.Probe(
                storageRoot,
                packageIdentity,
                location: "root"
            ),
            KnownRootProbes = virtualizationProbe.ProbeKnownRoots(packageIdentity),
            Pragmas = await ReadPragmasAsync(connection, cancellationToken),
            Transactions = ExtractionTransactions,
            // Returns an empty list unless Debug logging is enabled, so a snapshot without plans means
            // logging was not verbose, not that the explain failed.
            QueryPlans = await CaptureQueryPlansAsync(connection, cancellationToken),
            ProcessorCount = Environment.ProcessorCount,
            // Yields 0 when the GC memory info cannot be read, so consumers must treat 0 as unknown
            // rather than as no memory.
            TotalMemoryMb = ReadTotalMemoryMb(),
            StorageMedia = ReadStorageMedia(storageRoot),
            // A blank root is reported as not redirected and as "unknown" media, so those two fields
            // cannot tell a blank root from a real local folder.
            StorageRootIsRedirected = IsRedirected(storageRoot),
        };
        return snapshot;
    }

    /// <summary>
    /// Reads the live value of each declared PRAGMA on the connection.
    /// </summary>
    /// <param name="connection">An open connection.</param>
    /// <param name="cancellationToken">A token cancelling the reads.</param>
    /// <returns>One reading per declared PRAGMA.</returns>
    private async Task<IReadOnlyList<PragmaReading>> ReadPragmasAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        var readings = new List<PragmaReading>(DeclaredPragmas.Length);

        foreach (var (pragma, declared) in DeclaredPragmas)
        {
            var actual = await ReadPragmaAsync(connection, pragma, cancellationToken);
            readings.Add(new PragmaReading(pragma, declared, actual));
        }

        return readings;
    }

    /// <summary>
    /// Reads one PRAGMA value, returning <c>unknown</c> when the read fails.
    /// </summary>
    /// <param name="connection">An open connection.</param>
    /// <param name="pragma">The PRAGMA name.</param>
    /// <param name="cancellationToken">A token cancelling the read.</param>
    /// <returns>The live value, or <c>unknown</c>.</returns>
    private async Task<string> ReadPragmaAsync(
        SqliteConnection connection,
        string pragma,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // The pragma name comes from the fixed DeclaredPragmas set, never from input,
            // so interpolating it cannot inject SQL.
#pragma warning disable CA2100
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA {pragma};";
            var value = await command.ExecuteScalarAsync(cancellationToken);
#pragma warning restore CA2100
            return value?.ToString() ?? "unknown";
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
        {
            logger.LogDebug(exception, "Could not read PRAGMA {Pragma}", pragma);
            return "unknown";
        }
    }

    /// <summary>
    /// Captures the live query plans of the hot statements.
    /// </summary>
    /// <param name="connection">An open connection.</param>
    /// <param name="cancellationToken">A token cancelling the capture.</param>
    /// <returns>The captured plans, empty when the capture is disabled.</returns>
    private async Task<IReadOnlyList<QueryPlanReading>> CaptureQueryPlansAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        if (!logger.IsEnabled(LogLevel.Debug))
        {
            return [];
        }

        var plans = new List<QueryPlanReading>(HotStatements.Length);

        foreach (var (name, sql) in HotStatements)
        {
            // A statement whose plan cannot be read is dropped rather than recorded as empty, so
            // the list can hold fewer entries than HotStatements.
            var plan = await ReadQueryPlanAsync(connection, sql, cancellationToken);
            if (plan is not null)
            {
                plans.Add(new QueryPlanReading(name, plan));
            }
        }

        return plans;
    }

    /// <summary>
    /// Reads one statement's query plan by explaining it with dummy bindings.
    /// </summary>
    /// <param name="connection">An open connection.</param>
    /// <param name="sql">The statement SQL, with placeholders.</param>
    /// <param name="cancellationToken">A token cancelling the read.</param>
    /// <returns>The plan, or <c>null</c> when the statement could not be explained.</returns>
    private async Task<string?> ReadQueryPlanAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // The statement is a fixed SQL constant, never input.
#pragma warning disable CA2100
            await using var command = connection.CreateCommand();
            command.CommandText = $"EXPLAIN QUERY PLAN {sql}";
#pragma warning restore CA2100
            // Parameters must be bound even though only the plan is read, because executing with
            // an unbound placeholder fails.
            BindPlaceholders(command, sql);

            var builder = new StringBuilder();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                // The plan is read by the "detail" column name rather than by position; a missing
                // column throws and the statement is dropped.
                builder.Append(reader.GetString(reader.GetOrdinal("detail")));
            }

            // Plan rows are joined with single spaces into one line, so the tree nesting SQLite
            // reports is flattened.
            return builder.Length == 0 ? null : builder.ToString();
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
        {
            logger.LogDebug(exception, "Could not capture a query plan");
            return null;
        }
    }

    /// <summary>
    /// Binds dummy values to whichever placeholders the statement declares.
    /// </summary>
    /// <param name="command">The explain command.</param>
    /// <param name="sql">The statement SQL.</param>
    private static void BindPlaceholders(SqliteCommand command, string sql)
    {
        // Every name here gets the value 0, including @Query, which MATCH then receives as its
        // search term; a statement using a placeholder not listed here stays unbound and its
        // explain fails.
        ReadOnlySpan<string> names = [ "@ChatId", "@MessageId", "@Query", "@Limit", "@Offset" ];

        foreach (var name in names)
        {
            // An ordinal substring test, so "@Limit" also matches a longer placeholder that begins
            // with it.
            if (sql.Contains(name, StringComparison.Ordinal))
            {
                command.Parameters.AddWithValue(name, 0);
            }
        }
    }

    /// <summary>
    /// Reads the machine's total physical memory in MB.
    /// </summary>
    /// <returns>Total memory in MB, or 0 when unavailable.</returns>
    private long ReadTotalMemoryMb()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            // Integer division floors to whole MB, for example 17,179,869,184 bytes gives 16,384.
            return info.TotalAvailableMemoryBytes / (1024 * 1024);
        }
        catch (InvalidOperationException exception)
        {
            logger.LogDebug(exception, "Could not read total memory");
            return 0;
        }
    }

    /// <summary>
    /// Detects whether the storage root is redirected away from the profile, as by
    /// OneDrive Known Folder Move, where SQLite writes there are virtualized.
    /// </summary>
    /// <param name="storageRoot">The configured extraction storage root.</param>
    /// <returns><c>true</c> if the root is redirected.</returns>
    private bool IsRedirected(string storageRoot)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(storageRoot);

            // Any path segment containing "OneDrive", in any case, counts as redirected without
            // checking the Known Folder settings.
            if (fullPath.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsUnderRedirectedKnownFolder(fullPath);
        }
        catch (ArgumentException exception)
        {
            logger.LogDebug(exception, "Could not evaluate storage-root redirection");
            return false;
        }
    }

    /// <summary>
    /// Detects whether the path is under a Documents or Desktop Known Folder that
    /// the operating system has redirected, judged by the redirected target rather
    /// than by the resolved profile location.
    /// </summary>
    /// <param name="fullPath">The absolute storage-root path.</param>
    /// <returns><c>true</c> if a redirected Known Folder holds the path.</returns>
    private static bool IsUnderRedirectedKnownFolder(string fullPath)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(userProfile))
        {
            return false;
        }

        ReadOnlySpan<Environment.SpecialFolder> folders =
        [
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.DesktopDirectory,
        ];

        foreach (var folder in folders)
        {
            var resolved = Environment.GetFolderPath(folder);
            // A prefix match on the raw string, so a sibling folder that starts with the same
            // text, like "Documents2", also matches.
            if (string.IsNullOrEmpty(resolved) || !fullPath.StartsWith(resolved, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only a redirected target reports OneDrive.
            return resolved.Contains("OneDrive", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Determines the storage media type of the volume holding the storage root.
    /// </summary>
    /// <param name="storageRoot">The configured extraction storage root.</param>
    /// <returns>The media type, or <c>unknown</c> when it cannot be determined.</returns>
    private string ReadStorageMedia(string storageRoot)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            return "unknown";
        }

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(storageRoot));

            if (string.IsNullOrEmpty(root))
            {
                return "unknown";
            }

            var driveType = new DriveInfo(root).DriveType;

            // Removable and network drives are classified from DriveInfo alone, without a WMI
            // query.
            if (driveType == DriveType.Removable)
            {
                return "removable";
            }

            if (driveType == DriveType.Network)
            {
                return "network";
            }

            return OperatingSystem.IsWindows() ? ReadWindowsMediaType(root) : "unknown";
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(exception, "Could not determine storage media type");
            return "unknown";
        }
    }

    /// <summary>
    /// Resolves the physical media type of a Windows volume through WMI.
    /// </summary>
    /// <param name="root">The drive root letter, for example <c>C:\</c>.</param>
    /// <returns>The media type, or <c>unknown</c> when WMI does not report one.</returns>
    [SupportedOSPlatform("windows")]
    private string ReadWindowsMediaType(string root)
    {
        try
        {
            // Trimming turns "C:\" into "C"; anything that is not a single ASCII letter, such as a
            // UNC root, yields "unknown" before WMI is queried.
            var driveLetter = root.TrimEnd('\\', '/', ':');

            if (driveLetter.Length != 1 || !char.IsAsciiLetter(driveLetter[0]))
            {
                return "unknown";
            }

            // The drive letter is checked to be a single letter A-Z, so the string
            // concatenation cannot inject.
#pragma warning disable CA2100
            using var partition = new ManagementObjectSearcher(
                @"\\.\root\Microsoft\Windows\Storage",
                $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{driveLetter}'"
            );
#pragma warning restore CA2100

            // A partition row without a disk number, or whose disk cannot be read, is skipped so
            // another partition row for the letter can still answer.
            foreach (ManagementBaseObject row in partition.Get())
            {
                // Each WMI row is disposed as soon as it is read, including on an early return.
                using (row)
                {
                    var diskValue = row["DiskNumber"];
                    if (diskValue is null)
                    {
                        continue;
                    }

                    var media = ReadPhysicalDiskMedia(Convert.ToString(diskValue, CultureInfo.InvariantCulture));
                    if (media is not null)
                    {
                        return media;
                    }
                }
            }

            return "unknown";
        }
        catch (ManagementException exception)
        {
            logger.LogDebug(exception, "WMI storage query unavailable");
            return "unknown";
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or PlatformNotSupportedException
            or TypeInitializationException)
        {
            logger.LogDebug(exception, "WMI storage query unavailable");
            return "unknown";
        }
    }

    /// <summary>
    /// Joins to the physical disk of a storage partition to read its media type.
    /// </summary>
    /// <param name="diskNumber">The physical disk number of the partition.</param>
    /// <returns>The media type, or <c>null</c> when the disk row cannot be read.</returns>
    [SupportedOSPlatform("windows")]
    private static string? ReadPhysicalDiskMedia(string diskNumber)
    {
        if (string.IsNullOrEmpty(diskNumber))
        {
            return null;
        }

        // The disk number is read from the WMI partition result rather than from caller
        // input, and it is numeric, so the string concatenation cannot inject.
#pragma warning disable CA2100
        using var searcher = new ManagementObjectSearcher(
            @"\\.\root\Microsoft\Windows\Storage",
            $"SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'"
        );
#pragma warning restore CA2100

        foreach (ManagementBaseObject row in searcher.Get())
        {
            using (row)
            {
                var busType = ToInt(row["BusType"]);

                // Bus type is checked before media type, so a USB or eMMC disk is labelled by its
                // bus whatever media it reports.
                if (busType is UsbBusType)
                {
                    return "removable";
                }

                if (busType is EmmcBusType)
                {
                    return "emmc";
                }

                var mediaType = ToInt(row["MediaType"]);
                // Only the first disk row is used; a media code outside the three known ones gives
                // "unknown", not null, so the caller stops looking.
                return mediaType switch
                {
                    RotationalMedia => "rotational",
                    SsdMedia => busType is NvmeBusType ? "nvme-ssd" : "ssd",
                    ScmMedia => "scm",
                    _ => "unknown",
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Converts a WMI property value to an integer, or <c>null</c> when absent.
    /// </summary>
    /// <param name="value">The raw WMI value.</param>
    /// <returns>The integer value, or <c>null</c>.</returns>
    private static int? ToInt(object? value)
    {
        // Throws on a value that cannot convert to Int32; that exception is not one the WMI catch
        // handlers list.
        return value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>MSFT_PhysicalDisk.MediaType: rotational/HDD.</summary>
    private const int RotationalMedia = 3;

    /// <summary>MSFT_PhysicalDisk.MediaType: solid state.</summary>
    private const int SsdMedia = 4;

    /// <summary>MSFT_PhysicalDisk.MediaType: storage class memory.</summary>
    private const int ScmMedia = 5;

    /// <summary>MSFT_PhysicalDisk.BusType: removable USB.</summary>
    private const int UsbBusType = 7;

    /// <summary>MSFT_PhysicalDisk.BusType: eMMC flash.</summary>
    private const int EmmcBusType = 12;

    /// <summary>MSFT_PhysicalDisk.BusType: NVMe.</summary>
    private const int NvmeBusType = 17;
}

#pragma warning restore CA1416
