namespace WeltaVio.App.Client.Services;

/// <summary>
/// Structured outcome of asking the Service to apply a change to settings.json. Carries the Service
/// response's durable code and bounded message through client display paths and translates known
/// codes at the UI boundary.
/// </summary>
internal sealed record SettingsWriteResult(
    /// <summary>True only when the Service confirmed a durable commit of the change.</summary>
    bool Success,

    /// <summary>Durable Service code — a cause key such as sec.firewall.firewallblocked or
    /// not_connected — when it distinguishes behaviour. The transport/unreachable case uses
    /// not_connected.</summary>
    string? ErrorCode,

    /// <summary>English fallback from the Service; the client translates approved keys before display.</summary>
    string? ErrorMessage)
{
    /// <summary>Outcome of a confirmed commit; carries no code or message.</summary>
    internal static SettingsWriteResult Ok() => new(Success: true, ErrorCode: null, ErrorMessage: null);

    /// <summary>
    /// Builds a failed result carrying the Service's durable cause code and bounded message. The
    /// transport/unreachable case passes not_connected, which the UI maps to the canonical fallback
    /// phrase.
    /// </summary>
    internal static SettingsWriteResult Fail(string code, string message) =>
        new(Success: false, ErrorCode: code, ErrorMessage: message);
}
