/*
 * Holds the values that ExportTokenReplacer puts into placeholders. FromRequest fills them from
 * the request's chat, message list, device provenance and template, plus the page and Bates
 * numbers the caller passes. Every property except ExportDate may be null, and the replacer treats
 * null differently per token.
 */
using System;

using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Utilities;

public sealed record TokenValues
{
    public string? ConversationName { get; init; }

    /// <summary>
    /// Defaults to today's local date as yyyy-MM-dd, captured when the record is created, not when
    /// the replacement runs.
    /// </summary>
    public string ExportDate { get; init; } = DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd");

    public string? DateRange { get; init; }

    public int? PageNumber { get; init; }

    public int? TotalPages { get; init; }

    public int? MessageCount { get; init; }

    public string? DeviceName { get; init; }

    public string? DeviceOwnerName { get; init; }

    public string? DeviceUdid { get; init; }

    public string? SerialNumber { get; init; }

    public string? BackupDate { get; init; }

    public string? WeltaVioVersion { get; init; }

    public string? CaseName { get; init; }

    public string? CaseNumber { get; init; }

    public string? AttorneyName { get; init; }

    public string? AttorneyBarNumber { get; init; }

    public string? Jurisdiction { get; init; }

    public string? BatesNumber { get; init; }

    public static TokenValues FromRequest(
        ExportRequest request,
        int? pageNumber = null,
        int? totalPages = null,
        string? batesNumber = null)
    {
        var messages = request.Messages;
        // The range uses the first and last entries in list order, not the earliest and latest
        // dates. Three messages dated in the order 5th, 2nd, 9th would produce "5th to 9th" in
        // yyyy-MM-dd form. An empty list yields an empty range, while MessageCount is still set to
        // 0, so {MessageCount} renders as "0".
        var dateRange = messages.Count > 0
            ? $"{messages[0].MessageDate:yyyy-MM-dd} to {messages[messages.Count - 1].MessageDate:yyyy-MM-dd}"
            : string.Empty;

        return new TokenValues
        {
            ConversationName = request.Chat.DisplayName,
            ExportDate = DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd"),
            DateRange = dateRange,
            PageNumber = pageNumber,
            TotalPages = totalPages,
            MessageCount = messages.Count,
            DeviceName = request.DeviceProvenance?.DeviceName,
            DeviceOwnerName = request.DeviceProvenance?.OwnerName ?? request.DeviceProvenance?.DeviceName,
            DeviceUdid = request.DeviceProvenance?.Udid,
            SerialNumber = request.DeviceProvenance?.SerialNumber,
            BackupDate = request.DeviceProvenance?.BackupDate?.ToString("yyyy-MM-dd"),
            WeltaVioVersion = request.DeviceProvenance?.WeltaVioVersion,
            CaseName = request.Template.CaseName,
            CaseNumber = request.Template.CaseNumber,
            AttorneyName = request.Template.AttorneyName,
            AttorneyBarNumber = request.Template.AttorneyBarNumber,
            Jurisdiction = request.Template.Jurisdiction,
            BatesNumber = batesNumber
        };
    }
}
