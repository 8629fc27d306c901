using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Logs what happens at an event-hub receive boundary through <see cref="IClientDiagnosticsLog"/>
/// (category <c>LiveUpdates</c>). A receipt is only remembered, not sent, so the steady stream of
/// progress frames costs nothing; a drop or a failing dispatch is logged with the last receipt.
/// </summary>
internal sealed class HubReceiveBoundaryLog
{
    private const string Category = "LiveUpdates";

    private readonly IClientDiagnosticsLog? _diagnostics;
    private string? _lastReceipt;

    internal HubReceiveBoundaryLog(IClientDiagnosticsLog? diagnostics)
    {
        _diagnostics = diagnostics;
    }

    internal void Record(EventBase received)
    {
        ArgumentNullException.ThrowIfNull(received);
        _lastReceipt = $"{received.GetType().Name} udid={received.DeviceUdid ?? "-"} at {received.Timestamp:O}";
    }

    internal void RecordUnattributed(string method, string eventType, string? udid) =>
        _diagnostics?.Log(ClientLogLevel.Warning, Category,
            $"{method}: {eventType} dropped, it names no device this subscription serves (udid={udid ?? "-"}).", udid);

    internal void RecordDispatchFailure(string method, string eventType, string? udid, Exception exception) =>
        _diagnostics?.Log(ClientLogLevel.Error, Category,
            $"{method}: handler for {eventType} failed: {exception.GetType().Name}: {exception.Message} (last receipt: {_lastReceipt ?? "none"}).", udid);

    internal void RecordConnectionState(bool connected) =>
        _diagnostics?.Log(ClientLogLevel.Information, Category,
            connected ? "Event hub connected." : "Event hub disconnected.");
}
