/*
 * Holds a status with a file path and an error reason, either of which may be null.
 */
using WeltaVio.Data.Models;

namespace WeltaVio.Service.Thumbnails;

public sealed record ThumbnailResult(
    ThumbnailStatus Status,
    string? FilePath,
    string? ErrorReason);
