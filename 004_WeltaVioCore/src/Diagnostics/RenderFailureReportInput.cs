using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Everything an <see cref="IRenderFailureReportFormatter"/> needs to
/// produce a fully populated triage report: the failures themselves
/// (capped at the caller's chosen limit), the device / chat scope,
/// app version, the active export's template + page setup, and the
/// total message count the export covered (so the report can say
/// "12 of 4 521 messages" without re-scanning).
///
/// No message bodies, sender names, or phone numbers are stored on
/// this carrier — the report is a privacy-safe handoff.
/// </summary>
public sealed record RenderFailureReportInput
{
    /// <summary>
    /// The formatter does not cap this list itself. It writes sections for at most the first 25
    /// entries but counts every entry in the distribution.
    /// </summary>
    public required IReadOnlyList<RenderFailure> Failures { get; init; }
    public required string DeviceUdid { get; init; }
    /// <summary>
    /// This is required but nullable: callers must set it explicitly, and null selects the
    /// all-chats scope.
    /// </summary>
    public required string? ChatId { get; init; }
    public required string AppVersion { get; init; }
    public required string TemplateName { get; init; }
    public required PageSetupSummary PageSetup { get; init; }
    /// <summary>
    /// This is printed as the denominator of "N of M messages" and is never checked against the
    /// Failures count.
    /// </summary>
    public required int TotalMessageCount { get; init; }
    public required DateTime GeneratedAt { get; init; }
}
