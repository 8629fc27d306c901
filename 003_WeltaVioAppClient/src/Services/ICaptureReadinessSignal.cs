namespace WeltaVio.App.Client.Services;

/// <summary>Tells a capture harness when the page has settled; implemented by <see cref="CaptureReadinessSignal"/>.</summary>
public interface ICaptureReadinessSignal
{
    bool IsSettled { get; }

    event Action? Settled;

    ValueTask SignalReadyAsync(CancellationToken ct = default);

    ValueTask ResetAsync(CancellationToken ct = default);

    IDisposable BeginLoad();
}
