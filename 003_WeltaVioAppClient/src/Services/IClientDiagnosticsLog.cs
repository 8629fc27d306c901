using WeltaVio.Core.Api;

namespace WeltaVio.App.Client.Services;

/// <summary>Client-tier diagnostics sink; implemented by <see cref="ClientDiagnosticsLog"/> and <see cref="NullClientDiagnosticsLog"/>.</summary>
public interface IClientDiagnosticsLog
{
    void Log(ClientLogLevel level, string category, string message, string? deviceUdid = null);
}
