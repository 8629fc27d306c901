using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC;
using WeltaVio.Service.Interfaces;
using Windows.ApplicationModel;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Detects the app's own update channel from the signature kind of the running package.
/// The result is resolved once and cached, so <see cref="Detect"/> is cheap.
/// </summary>
public sealed class ChannelDetector : ComponentBase, IChannelDetector
{
    private readonly UpdateChannel _channel;

    /// <summary>
    /// Initializes the detector, resolving and caching the channel immediately.
    /// </summary>
    /// <param name="logger">Logger.</param>
    public ChannelDetector(ILogger<ChannelDetector> logger)
        : this(logger, ReadPackageSignatureKind)
    {
    }

    /// <summary>
    /// Test seam: injects the signature-kind probe so detection is deterministic.
    /// A <see langword="null"/> probe result models an unpackaged process.
    /// </summary>
    /// <param name="logger">Logger.</param>
    /// <param name="signatureKindProbe">
    /// Returns the running package's signature kind, or <see langword="null"/> when the
    /// process is unpackaged.
    /// </param>
    internal ChannelDetector(
        ILogger<ChannelDetector> logger,
        Func<PackageSignatureKind?> signatureKindProbe)
        : base(logger, nameof(ChannelDetector))
    {
        ArgumentNullException.ThrowIfNull(signatureKindProbe);

        // The probe runs once, during construction, and its result is fixed for the life of the
        // process.
        var signatureKind = signatureKindProbe();
        // Only Store-signed packages map to Stable. Developer, enterprise, system and unpackaged
        // processes (a null result) all fall back to Prerelease.
        _channel = signatureKind == PackageSignatureKind.Store
            ? UpdateChannel.Stable
            : UpdateChannel.Prerelease;

        Logger.LogInformation(
            "[ChannelDetector] Update channel {Channel} (package signature kind: {SignatureKind})",
            _channel,
            signatureKind?.ToString() ?? "unpackaged");
    }

    /// <summary>
    /// Reads the running package's signature kind. Any error reading the package
    /// identity is treated as an unpackaged process.
    /// </summary>
    private static PackageSignatureKind? ReadPackageSignatureKind()
    {
        // Package identity is WinRT: off Windows the process is unpackaged, and touching WinRT there
        // leaves a module whose finalizer ends the process.
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // Package.Current throws when the process has no package identity, which is the normal
            // case for an unpackaged run.
            return Package.Current.SignatureKind;
        }
        catch
        {
            return null;
        }
    }

    // ── IChannelDetector ──────────────────────────────────────────────────

    /// <inheritdoc />
    public UpdateChannel Detect() => _channel;
}
