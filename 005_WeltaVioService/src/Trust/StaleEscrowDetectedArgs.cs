namespace WeltaVio.Service.Trust;

/// <summary>Payload carried by <see cref="TrustRefreshSignal.StaleEscrowDetected"/>.</summary>
public sealed record StaleEscrowDetectedArgs(string Udid, bool IsUsbAlreadyPresent);
