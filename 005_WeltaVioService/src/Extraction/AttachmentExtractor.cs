/*
 * Reads attachment rows from an iOS message database, links each row to its file in the backup,
 * and builds Attachment models with dimensions, type and Live Photo markers.
 * ExtractAttachmentsAsync first loads the backup's file manifest and the dimension and Live Photo
 * data already stored for the device. It then streams AttachmentQuery and hands each row to
 * MapAttachmentAsync. MapAttachmentAsync drops annotation rows, derives the message and attachment
 * ids, and asks the file linker for a local copy. It reuses stored dimensions and markers when
 * they still fit; otherwise it probes the linked file with ffprobe for video or WIC for images. A
 * row that fails to map is logged and skipped, while a failure outside the row loop is logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FFMpegCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Utilities;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Implementation of IAttachmentExtractor that extracts attachments from iOS backups.
/// </summary>
public class AttachmentExtractor : ComponentBase, IAttachmentExtractor
{
    private readonly IManifestReader _manifestReader;
    private readonly IAttachmentFileLinker _fileLinker;
    private readonly IAttachmentRepository _attachmentRepository;
    /// <summary>
    /// Optional; when null, the count query is skipped and no progress is reported.
    /// </summary>
    private readonly IExtractionProgressReporter? _progressReporter;
    private readonly IDevicePathResolver _pathResolver;

    /// <summary>
    /// The inner query groups by attachment and message, so each pair appears once. IsReferenced is
    /// true when the attachment guid's bytes occur in the message's attributedBody. ReferencedTwins
    /// counts the referenced rows among attachments on the same message that have equal
    /// transfer_name and total_bytes. The outer filter keeps a row if it is referenced, if none of
    /// its twins is, or if it has no transfer name. Example: two rows named a.jpg, each 1000 bytes,
    /// sit on one message and only one guid is found; the twin count is 1, so the unreferenced
    /// duplicate is dropped. If neither guid is found, both rows stay.
    /// </summary>
    private const string AttachmentQuery = @"
        SELECT * FROM (
        SELECT
            SUM(COALESCE(instr(m.attributedBody, CAST(a.guid AS BLOB)), 0) > 0)
                OVER (PARTITION BY maj.message_id, a.transfer_name, a.total_bytes) as ReferencedTwins,
            COALESCE(instr(m.attributedBody, CAST(a.guid AS BLOB)), 0) > 0 as IsReferenced,
            a.transfer_name as TransferName,
            a.ROWID as RowId,
            a.guid as Guid,
            a.filename as Filename,
            a.uti as Uti,
            a.mime_type as MimeType,
            a.total_bytes as TotalBytes,
            a.is_sticker as IsSticker,
            a.emoji_image_short_description as EmojiImageShortDescription,
            m.guid as MessageGuid,
            m.ROWID as MessageRowId,
            m.date as MessageDate,
            m.text as MessageText,
            a.transfer_state as TransferState,
            m.associated_message_type as AssociatedMessageType
        FROM ios_attachment a
        INNER JOIN ios_message_attachment_join maj ON a.ROWID = maj.attachment_id
        INNER JOIN ios_message m ON maj.message_id = m.ROWID
        GROUP BY a.ROWID, maj.message_id)
        WHERE IsReferenced OR ReferencedTwins = 0 OR TransferName IS NULL
        ORDER BY RowId ASC";

    private const int TransferStateLocallyPresent = 5;
    /// <summary>
    /// A transfer_state equal to TransferStateOffloaded marks a file whose absence is logged at
    /// debug level instead of as a warning.
    /// </summary>
    private const int TransferStateOffloaded = 0;

    // Genmoji share the iMessage tapback-range discriminator but are user-facing
    // sent attachments, not annotation rows — keep them.
    private const int GenmojiAssociatedMessageType = 2007;

    /// <summary>
    /// Sub-phase passed with every progress report sent from the row loop.
    /// </summary>
    private static readonly ExtractionSubPhase ReadingSubPhase = new("Reading", 0, 60);

    /// <summary>
    /// Rejects null for every dependency except the progress reporter. It then points FFMpegCore's
    /// static global options at the located ffmpeg folder. Because those options are shared, each
    /// construction overwrites the binary folder used by every FFProbe call, including the ones in
    /// ExtractDimensionsAsync.
    /// </summary>
    public AttachmentExtractor(
        ILogger<AttachmentExtractor> logger,
        IManifestReader manifestReader,
        IAttachmentFileLinker fileLinker,
        IAttachmentRepository attachmentRepository,
        IDevicePathResolver pathResolver,
        IExtractionProgressReporter? progressReporter = null)
        : base(logger, "Attachment Extractor")
    {
        _manifestReader = manifestReader ?? throw new ArgumentNullException(nameof(manifestReader));
        _fileLinker = fileLinker ?? throw new ArgumentNullException(nameof(fileLinker));
        _attachmentRepository = attachmentRepository ?? throw new ArgumentNullException(nameof(attachmentRepository));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _progressReporter = progressReporter;

        var ffmpegPath = WeltaVio.Service.Infrastructure.FFmpegLocator.BinaryFolder();

        FFMpegCore.GlobalFFOptions.Configure(options =>
        {
            options.BinaryFolder = ffmpegPath;
        });

        LogDebug("FFMpegCore configured to use binaries from: {FFmpegPath}", ffmpegPath);
    }

    /// <summary>
    /// Returns one Attachment per kept row, in RowId order. Rows dropped by MapAttachmentAsync or
    /// failing to map are absent, and an empty list comes back when no row survives.
    /// </summary>
    [LogException]
    public async Task<IEnumerable<Attachment>> ExtractAttachmentsAsync(
        SqliteConnection iosDb,
        string backupPath,
        Device device,
        CancellationToken cancellationToken = default)
    {
        if (iosDb == null) throw new ArgumentNullException(nameof(iosDb));
        if (string.IsNullOrWhiteSpace(backupPath))
            throw new ArgumentException("Backup path cannot be null or empty", nameof(backupPath));
        if (device == null) throw new ArgumentNullException(nameof(device));

        try
        {
            // Build O(1) fileID→relativePath lookup upfront for performance
            var fileManifest = await _manifestReader.LoadFileManifestAsync(backupPath, device).ConfigureAwait(false);

            // Export DB persists attachment_dimensions across runs; fall through to ffprobe below.
            var existingDimensions = await _attachmentRepository.GetAllExistingDimensionsAsync(device.Udid).ConfigureAwait(false);
            LogInfo(device, "Loaded {Count} existing attachment dimensions from database", existingDimensions.Count);

            // Classifications written by pre-MOV Live Photo versions of Export are
            // deterministically wrong against today's binaries; rescanning
            // them is pure waste. Cleared classifications still rescan — the case
            // where re-deriving from unchanged bytes is the desired outcome.
            var existingLivePhotoMarkers = await _attachmentRepository.GetAllExistingLivePhotoMarkersAsync(device.Udid).ConfigureAwait(false);
            LogInfo(device, "Loaded {Count} existing Live Photo classifications from database", existingLivePhotoMarkers.Count);

            var attachments = new List<Attachment>();

            // Stays 0 when no reporter is set, which also disables the progress call inside the
            // loop.
            long totalAttachments = 0;

            if (_progressReporter != null)
            {
                // The count runs over the raw join, without the grouping and filtering of
                // AttachmentQuery. It can therefore exceed the number of rows the loop reads, so
                // the last reported value may sit below the total.
                using var countCommand = new SqliteCommand(
                    "SELECT COUNT(*) FROM ios_attachment a INNER JOIN ios_message_attachment_join maj ON a.ROWID = maj.attachment_id",
                    iosDb);
                var countResult = await countCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // A null scalar is treated as zero, which suppresses progress reporting.
                totalAttachments = countResult != null ? Convert.ToInt64(countResult) : 0;
            }

            using var command = new SqliteCommand(AttachmentQuery, iosDb);
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

            // Fewer than 100 attachments shouldn't render as a stuck 0%.
            long processedCount = 0;
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    // MapAttachmentAsync reads the reader's current row, so it must finish before
                    // the next ReadAsync. A null result means the row was an annotation row; it is
                    // counted but not added.
                    var attachment = await MapAttachmentAsync(reader, fileManifest, backupPath, device, _fileLinker, existingDimensions, existingLivePhotoMarkers, cancellationToken).ConfigureAwait(false);
                    if (attachment != null)
                    {
                        attachments.Add(attachment);
                    }
                    // Counted for every row that maps without throwing, whether or not it produced
                    // an attachment.
                    processedCount++;

                    if (_progressReporter != null && totalAttachments > 0)
                    {
                        // Reporting errors are swallowed, so a progress failure is never recorded
                        // as a mapping failure for the row.
                        try
                        {
                            await _progressReporter.ReportProgressAsync(
                                device,
                                DeviceState.Extracting,
                                ReadingSubPhase,
                                processedCount,
                                totalAttachments,
                                null,
                                cancellationToken);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The row is logged and skipped, so one bad row does not end extraction. RowId
                    // is read again from the reader because the row context lives only inside
                    // MapAttachmentAsync.
                    LogException(ex, device, "Failed to map attachment at row {RowId}",
                        reader.Get<long>("RowId"));
                }
            }

            LogInfo(device, "Extracted {Count} attachments from iOS backup", attachments.Count);
            return attachments;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to extract attachments from iOS backup");
            // Rethrown after logging, so callers see the original exception and receive no partial
            // list.
            throw;
        }
    }

    /// <summary>
    /// Builds one Attachment from the current reader row, or returns null for annotation rows.
    /// Linking failures leave the attachment with metadata only, and probe failures leave its
    /// dimensions null.
    /// </summary>
    private async Task<Attachment?> MapAttachmentAsync(
        SqliteDataReader reader,
        IReadOnlyDictionary<string, string> fileManifest,
        string backupPath,
        Device device,
        IAttachmentFileLinker fileLinker,
        Dictionary<string, (int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation)> existingDimensions,
        Dictionary<string, (string? localFilePath, LivePhotoClassifier.LivePhotoMarkers markers)> existingLivePhotoMarkers,
        CancellationToken cancellationToken = default)
    {
        // Service rows (DND / Screen Time / Focus) ride the same attachment table;
        // keeping them surfaces plists as stickers and inflated sent-file counts.
        var ctx = AttachmentRowMapper.ReadRow(reader);
        var rowId = ctx.RowId;
        var guid = ctx.Guid;
        var filename = ctx.Filename;
        var uti = ctx.Uti;
        var mimeType = ctx.MimeType;
        var totalBytes = ctx.TotalBytes;
        var isSticker = ctx.IsSticker;
        var emojiImageShortDescription = ctx.EmojiImageShortDescription;
        var messageGuid = ctx.MessageGuid;
        var messageRowId = ctx.MessageRowId;
        var messageDate = ctx.MessageDate;
        var messageText = ctx.MessageText;
        var transferState = ctx.TransferState;
        var associatedMessageType = ctx.AssociatedMessageType;

        // Rows whose associated_message_type lies in 2000 to 3005 inclusive are dropped, except
        // the Genmoji value. Example: 2007 passes through and 2001 returns null; a null type is
        // always kept.
        if (associatedMessageType.HasValue &&
            associatedMessageType.Value >= 2000 &&
            associatedMessageType.Value <= 3005 &&
            associatedMessageType.Value != GenmojiAssociatedMessageType)
        {
            return null;
        }

        // Generate messageId to match foreign key
        var messageText100 = messageText?.Length > 50 ? messageText.Substring(0, 50) : messageText;
        // The text used for the id is cut to its first 50 characters, and a null text stays null.
        // Example: a 120-character message contributes only characters 0 to 49.
        var messageId = EntityKeyGenerator.GenerateMessageId(messageGuid, messageRowId, messageDate, messageText100);

        // Null when the iOS filename is null or empty, and Path.GetExtension then yields null too.
        var fileName = ExtractFileName(filename);
        var extension = Path.GetExtension(fileName);

        // Attempt linking up-front, not just on the attachment_id reuse path — without
        // this, existing messages go unlinked forever after backup pruning, blocking attachments.
        var attachmentsPath = _pathResolver.GetAttachmentsPath(device.Udid);
        // The expected path depends only on the device's attachments folder, the file name and the
        // row id, not on the link result. The attachment key and id therefore stay the same
        // whether or not the file is found.
        var expectedLocalFilePath = AttachmentPathHelper.ComputeLocalPath(attachmentsPath, fileName, rowId);
        var attachmentKey = EntityKeyGenerator.GenerateAttachmentId(rowId, guid, expectedLocalFilePath);
        // Example: message id M and key K give M_K. This composite is the key looked up in both
        // the stored-dimension and the Live Photo dictionaries.
        var attachmentId = messageId + "_" + attachmentKey;

        // filename is required even when offloaded, since the file is still recorded for re-download.
        string? localFilePath = null;
        bool fileLinkedSuccessfully = false;

        try
        {
            // The linker receives the raw iOS filename together with the derived file name and row
            // id. Its result supplies a local path, whether linking succeeded, and a status that
            // is used only for logging.
            var linkResult = await fileLinker.LinkAttachmentFileAsync(
                filename,
                fileManifest,
                backupPath,
                device,
                rowId,
                fileName,
                cancellationToken);

            localFilePath = linkResult.LocalPath;
            fileLinkedSuccessfully = linkResult.IsLinked;

            // Expected-missing paths are not logged, and offloaded or pruned files log at debug
            // level. Only a manifest miss on a row that is not offloaded logs a warning.
            if (!fileLinkedSuccessfully && !IsExpectedMissingAttachment(filename))
            {
                if (transferState == TransferStateOffloaded)
                {
                    LogDebug(device, "Attachment offloaded to iCloud, not in backup (rowId={RowId}, guid={Guid}, ext={Extension})",
                        rowId, guid, extension);
                }
                else
                {
                    var status = linkResult.Status;
                    if (status == AttachmentLinkStatus.NotInManifest)
                    {
                        LogWarning(device, "Attachment not found in backup manifest (rowId={RowId}, transferState={TransferState}, guid={Guid}, ext={Extension}) — will record metadata only",
                            rowId, transferState, guid, extension);
                    }
                    else if (status == AttachmentLinkStatus.MissingFromDisk)
                    {
                        // iMazing prunes ~30-day-old attachment files while keeping attachment_info rows.
                        LogDebug(device, "Attachment pruned by storage optimization — metadata retained (rowId={RowId}, guid={Guid}, ext={Extension})",
                            rowId, guid, extension);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A throwing linker leaves localFilePath null and the link unsuccessful, so the row
            // continues with metadata only.
            LogException(ex, device, "Failed to link attachment file (rowId={RowId}, guid={Guid}, ext={Extension})",
                rowId, guid, extension);
        }

        // Only a successfully linked path is probed or classified. A path returned without a
        // successful link is kept for FilePath but treated as absent here.
        var linkedFilePath = fileLinkedSuccessfully ? localFilePath : null;

        if (string.IsNullOrEmpty(localFilePath))
        {
            // Fallback order: the linker's path, then the iOS path rebased under the backup
            // folder, then attachment_{rowId}. Example: row id 42 with a null filename gives
            // attachment_42.
            localFilePath = NormalizeIosPath(filename, backupPath) ?? $"attachment_{rowId}";
        }

        int? width = null;
        int? height = null;
        int? rotatedWidth = null;
        int? rotatedHeight = null;
        int? rotation = null;

        // Stored dimensions are reused when they carry a width, or whenever the file is not
        // linked. A stored row with a null width is probed again only if the file is now linked.
        // Example: a stored null width with a linked file runs the probe; the same stored row with
        // a missing file keeps its nulls.
        bool reuseStoredDimensions = existingDimensions.TryGetValue(attachmentId, out var stored)
            && (stored.Width.HasValue || !fileLinkedSuccessfully);

        if (reuseStoredDimensions)
        {
            width = stored.Width;
            height = stored.Height;
            rotatedWidth = stored.RotatedWidth;
            rotatedHeight = stored.RotatedHeight;
            rotation = stored.Rotation;
        }
        else if (fileLinkedSuccessfully && !string.IsNullOrEmpty(linkedFilePath))
        {
            // The duration element is discarded, and only the five dimension fields are kept.
            try
            {
                (width, height, rotatedWidth, rotatedHeight, rotation, _) = await ExtractDimensionsAsync(linkedFilePath, mimeType, Logger);

                if (width.HasValue && height.HasValue)
                {
                    LogDebug(device,
                        "Extracted dimensions for {Guid}{Extension}: {Width}x{Height} (rotated: {RotatedWidth}x{RotatedHeight})",
                        guid, extension, width, height, rotatedWidth ?? width, rotatedHeight ?? height);
                }
                else
                {
                    LogTrace(device, "No dimensions extracted for {Guid}{Extension} (mimeType={MimeType})",
                        guid, extension, mimeType);
                }
            }
            catch (Exception ex)
            {
                // On failure the dimensions stay null, so the attachment is built without them.
                LogException(ex, device, "Failed to extract dimensions for {Guid}{Extension}, will use defaults",
                    guid, extension);
            }
        }

        var attachmentType = ClassifyAttachmentType(mimeType, isSticker);

        // Stored markers are reused only when the stored path matches the expected local path,
        // ignoring case. Otherwise the classifier runs on the linked path, which is null when
        // linking failed.
        var livePhotoMarkers = existingLivePhotoMarkers.TryGetValue(attachmentId, out var storedMarkers)
            && string.Equals(storedMarkers.localFilePath, expectedLocalFilePath, StringComparison.OrdinalIgnoreCase)
            ? storedMarkers.markers
            : LivePhotoClassifier.Classify(attachmentType, linkedFilePath);

        // FilePath may hold a path that was never linked, so it need not exist on disk. Freshly
        // extracted rows always have IsDeleted set to false.
        return new Attachment
        {
            AttachmentId = attachmentId,
            MessageId = messageId,
            FilePath = localFilePath,
            FileName = fileName,
            MimeType = mimeType,
            FileSize = totalBytes,
            IsDeleted = false,
            DeletedAt = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            AttachmentType = attachmentType,
            Width = width,
            Height = height,
            RotatedWidth = rotatedWidth,
            RotatedHeight = rotatedHeight,
            Rotation = rotation,
            IsSticker = isSticker,
            EmojiImageShortDescription = emojiImageShortDescription,
            Uti = uti,
            IsLivePhoto = livePhotoMarkers.IsLivePhoto,
            IsLivePhotoAuto = livePhotoMarkers.IsLivePhotoAuto,
            HasVitality = livePhotoMarkers.HasVitality,
            LivePhotoVariation = livePhotoMarkers.Variation
        };
    }

    /// <summary>
    /// Null or empty paths count as expected, so rows without a filename never trigger a
    /// missing-file log.
    /// </summary>
    private static bool IsExpectedMissingAttachment(string? iosPath)
    {
        if (string.IsNullOrEmpty(iosPath))
            return true;

        // Stickers: Apple caches effects (slam/love/echo) server-side and purges local copies.
        return iosPath.Contains("/StickerCache/", StringComparison.OrdinalIgnoreCase)
               || iosPath.Contains("/tmp/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only the last path segment. Example: ~/Library/SMS/Attachments/ab/12/IMG_1.HEIC gives
    /// IMG_1.HEIC.
    /// </summary>
    private static string? ExtractFileName(string? filename)
    {
        if (string.IsNullOrEmpty(filename))
            return null;

        return Path.GetFileName(filename);
    }

    private static string? NormalizeIosPath(string? iosPath, string backupPath)
    {
        if (string.IsNullOrEmpty(iosPath))
            return null;

        // TrimStart removes any run of leading tilde and slash characters, so the path is relative
        // and Path.Combine keeps backupPath. Example: ~/Library/x.jpg becomes Library/x.jpg under
        // backupPath.
        var cleanPath = iosPath.TrimStart('~', '/', '\\');
        return Path.Combine(backupPath, cleanPath);
    }

    /// <summary>
    /// Returns encoded and display-oriented dimensions plus rotation and duration, or all nulls
    /// when no probe succeeds. A video MIME type that ffprobe cannot read does not fall through to
    /// WIC, because the image branch requires an image type or a missing one.
    /// </summary>
    private static async Task<(int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation, double? DurationSeconds)> ExtractDimensionsAsync(
        string filePath,
        string? mimeType,
        ILogger logger)
    {
        // FFprobe reports both encoded and display-oriented dims, so UI doesn't have to swap by rotation.
        if (mimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                var mediaInfo = await FFMpegCore.FFProbe.AnalyseAsync(filePath);

                if (mediaInfo?.PrimaryVideoStream != null)
                {
                    int encodedWidth = mediaInfo.PrimaryVideoStream.Width;
                    int encodedHeight = mediaInfo.PrimaryVideoStream.Height;
                    int ffprobeRotation = mediaInfo.PrimaryVideoStream.Rotation;
                    double durationSeconds = mediaInfo.Duration.TotalSeconds;

                    int? displayWidth = encodedWidth;
                    int? displayHeight = encodedHeight;

                    // Quarter turns swap the display axes. Example: a 1920x1080 stream with
                    // rotation 90 reports display 1080x1920.
                    if (ffprobeRotation is 90 or 270 or -90 or -270)
                    {
                        displayWidth = encodedHeight;
                        displayHeight = encodedWidth;
                    }

                    // Negates the ffprobe angle and maps it into the range 0 to 359. Example: -90
                    // gives 90, 90 gives 270, and -270 gives 270.
                    int rotationNormalized = ((-ffprobeRotation % 360) + 360) % 360;

                    return (
                        Width: encodedWidth,
                        Height: encodedHeight,
                        RotatedWidth: displayWidth,
                        RotatedHeight: displayHeight,
                        Rotation: rotationNormalized,
                        DurationSeconds: durationSeconds > 0 ? durationSeconds : null
                    );
                }
            }
            catch (Exception ex)
            {
                // The failure is logged at debug level with only the extension, and the method
                // goes on to the image check.
                logger.LogDebug(ex, "FFprobe failed to extract video dimensions for a {Extension} file", Path.GetExtension(filePath));
            }
        }

        if (mimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true ||
            string.IsNullOrEmpty(mimeType))
        {
            try
            {
                // WIC decoding is synchronous, so it runs on the thread pool.
                var wicResult = await Task.Run(() => IdentifyImageWithWic(filePath));
                var (wicWidth, wicHeight, wicRotation) = wicResult;

                if (wicWidth.HasValue && wicHeight.HasValue)
                {
                    // The EXIF-derived rotation decides whether the display width and height are
                    // swapped, while Width and Height keep the decoded pixel sizes.
                    bool swaps = ExifOrientation.SwapsDimensions(wicRotation);
                    int? rotatedWidth = swaps ? wicHeight : wicWidth;
                    int? rotatedHeight = swaps ? wicWidth : wicHeight;

                    return (
                        Width: wicWidth,
                        Height: wicHeight,
                        RotatedWidth: rotatedWidth,
                        RotatedHeight: rotatedHeight,
                        Rotation: wicRotation,
                        DurationSeconds: null
                    );
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "WIC failed to identify image dimensions for a {Extension} file", Path.GetExtension(filePath));
            }
        }

        // Reached for non-media types, for failed probes, or for a video without a primary video
        // stream.
        return (null, null, null, null, null, null);
    }

    /// <remarks>
    /// Single <see cref="BitmapFrame"/> open so EXIF and pixel dims come from the same decode;
    /// <see cref="ExifOrientation"/> maps to clockwise degrees to match the ffprobe path.
    /// </remarks>
    private static (int? Width, int? Height, int? Rotation) IdentifyImageWithWic(string filePath)
    {
        // FileShare.Read lets other readers keep the file open. The stream is disposed when the
        // method returns, after the frame sizes and metadata have been read.
        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // With BitmapCacheOption.None, requests are served from the open stream, which is why
        // every frame access happens before disposal.
        var decoder = BitmapDecoder.Create(
            fileStream,
            BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None);

        // No frames yields null dimensions with rotation 0, and the caller then returns all nulls
        // because it requires both dimensions.
        if (decoder.Frames.Count == 0)
            return (null, null, 0);

        var frame = decoder.Frames[0];
        int pixelWidth = frame.PixelWidth;
        int pixelHeight = frame.PixelHeight;

        // Defaults to 1 when no orientation value can be read.
        ushort exifOrientation = 1;

        if (frame.Metadata is BitmapMetadata metadata)
        {
            try
            {
                // Tries the app1 IFD query first, then the System.Photo.Orientation property; only
                // a ushort result is accepted.
                var orientationObj =
                    metadata.GetQuery("/app1/ifd/{ushort=274}") ??
                    metadata.GetQuery("System.Photo.Orientation");

                if (orientationObj is ushort orientation)
                {
                    exifOrientation = orientation;
                }
            }
            catch
            {
                // Missing EXIF is common for screenshots / processed images.
            }
        }

        int? rotation = ExifOrientation.ToClockwiseDegrees(exifOrientation);

        return (pixelWidth, pixelHeight, rotation);
    }

    /// <summary>
    /// Checks run in order, so the sticker flag wins over any MIME type. Example: a sticker with
    /// image/png is Sticker, image/png alone is Image, a missing MIME type is Unknown, and
    /// application/pdf is File.
    /// </summary>
    private static AttachmentType ClassifyAttachmentType(string? mimeType, bool isSticker)
    {
        if (isSticker)
            return AttachmentType.Sticker;

        if (string.IsNullOrEmpty(mimeType))
            return AttachmentType.Unknown;

        if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return AttachmentType.Image;

        if (mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            return AttachmentType.Video;

        if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            return AttachmentType.Audio;

        // Contact and location types match only exact MIME strings, ignoring case; any other text
        // type falls through to File.
        if (mimeType.Equals("text/vcard", StringComparison.OrdinalIgnoreCase) ||
            mimeType.Equals("text/x-vcard", StringComparison.OrdinalIgnoreCase))
            return AttachmentType.Contact;

        if (mimeType.Equals("text/x-vlocation", StringComparison.OrdinalIgnoreCase))
            return AttachmentType.Location;

        return AttachmentType.File;
    }
}
