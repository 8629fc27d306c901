using System.Linq;
using System.Reflection;

using WeltaVio.Core.Entitlements;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Utilities;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;

namespace WeltaVio.App.Client.Services;

/// <summary>Facts about the running session, gathered by the caller so the composition is testable without UI.</summary>
internal sealed record SupportContext(
    string AppVersion,
    string? ServiceVersion,
    UpdateChannel? Channel,
    SubscriptionTier? Tier,
    BillingCadence? Cadence,
    int DeviceCount,
    GetAppleAvailabilityResponse? Detection = null);

/// <summary>
/// Builds the <c>mailto:</c> URI behind the in-app support action.
/// <para>
/// The URI cannot attach a file, so the prefilled body carries the session facts support needs as plain text.
/// </para>
/// </summary>
internal static class SupportMailto
{
    internal const string Separator = "--- please describe the problem above this line ---";

    private const string Subject = "WeltaVio support request";
    private const string DiagnosticsSubject = "WeltaVio extraction diagnostics";

    /// <summary>
    /// The version shown in the support email comes from this client assembly, not from the
    /// service.
    /// </summary>
    internal static string AppVersion() => DisplayVersion.Format(typeof(SupportMailto).Assembly);

    internal static string BuildUri(SupportContext context) =>
        $"mailto:{SupportContact.Email}?subject={Uri.EscapeDataString(Subject)}&body={Uri.EscapeDataString(BuildBody(context))}";

    /// <summary>
    /// Builds the extraction-diagnostics support link: <see cref="WeltaVio.Core.Diagnostics.ExtractionDiagnosticsReport.BuildBody"/>
    /// carries the factual evidence (activity ring + redacted log tail), and when <paramref name="reportFileName"/> names a saved
    /// report the body points the operator at that file by name — the <c>mailto:</c> URI carries no attachment, so the file is
    /// saved locally first and attached by the operator alongside the sent email.
    /// </summary>
    internal static string BuildDiagnosticsUri(WeltaVio.Core.Diagnostics.ExtractionDiagnosticsInput input, string? reportFileName = null) =>
        $"mailto:{SupportContact.Email}?subject={Uri.EscapeDataString(DiagnosticsSubject)}&body={Uri.EscapeDataString(DiagnosticsBody(input, reportFileName))}";

    private static string DiagnosticsBody(WeltaVio.Core.Diagnostics.ExtractionDiagnosticsInput input, string? reportFileName)
    {
        string body = WeltaVio.Core.Diagnostics.ExtractionDiagnosticsReport.BuildBody(input);
        if (string.IsNullOrEmpty(reportFileName))
        {
            return body;
        }

        // The file line is appended directly after the report body, so that body is expected to
        // end with its own line break.
        return body + $"file {reportFileName}" + "\r\n";
    }

    internal static string BuildBody(SupportContext context)
    {
        // The two empty lines leave room for the user to type above the separator before the
        // session facts.
        var lines = new List<string>
        {
            string.Empty,
            string.Empty,
            Separator,
            $"App: {context.AppVersion}",
            $"Service: {context.ServiceVersion ?? "unavailable"}",
        };

        if (context.Channel is { } channel)
        {
            lines.Add($"Channel: {channel}");
        }

        if (context.Tier is { } tier)
        {
            lines.Add($"Plan: {Describe(tier, context.Cadence)}");
        }

        lines.Add($"Devices: {context.DeviceCount}");

        if (context.Detection is { } detection)
        {
            AddDetectionLines(lines, detection);
        }

        // CRLF separators are joined and then percent-escaped in BuildUri, becoming %0D%0A, which
        // keeps the line breaks in the mail body.
        return string.Join("\r\n", lines);
    }

    private static void AddDetectionLines(List<string> lines, GetAppleAvailabilityResponse detection)
    {
        if (!string.IsNullOrEmpty(detection.WindowsVersion))
        {
            lines.Add($"Windows: {detection.WindowsVersion}");
        }

        // The default health state is left out, so an unset state adds no "Detection" line.
        if (detection.State != default(UsbmuxdHealthState))
        {
            lines.Add($"Detection: {detection.State}");
        }

        if (detection.AppleUsbDeviceCount is { } appleUsbDevices)
        {
            lines.Add($"Apple USB devices: {appleUsbDevices}");
        }

        if (detection.MuxDeviceCount is { } muxDevices)
        {
            lines.Add($"Mux devices: {muxDevices}");
        }

        // Trust counts are sorted by key so the line always comes out in the same order for the
        // same data.
        if (detection.TrustCounts is { Count: > 0 } trustCounts)
        {
            lines.Add("Trust: " + string.Join(", ", trustCounts.OrderBy(t => t.Key).Select(t => $"{t.Key} ({t.Value})")));
        }
    }

    /// <summary>
    /// Free never shows a cadence. A paid tier shows its cadence in brackets only when one is set
    /// and is not None, for example "Pro (Annual)".
    /// </summary>
    private static string Describe(SubscriptionTier tier, BillingCadence? cadence) =>
        tier == SubscriptionTier.Free
            ? "Free"
            : cadence is null or BillingCadence.None ? tier.ToString() : $"{tier} ({cadence})";
}
