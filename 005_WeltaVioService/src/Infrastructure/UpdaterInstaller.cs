using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Components;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Puts the updater in place when it is absent.
///
/// The bytes come from the same archive the in-app updater downloads. The downloaded updater is only
/// installed once its signature matches the file, chains without revocation and its signer is the
/// pinned publisher.
/// </summary>
public sealed class UpdaterInstaller : ComponentBase, IUpdaterInstaller
{
	private readonly HttpClient _httpClient;

	/// <summary>
	/// Where the archive is fetched from - the identical URL the app updater consumes, for the same reason.
	/// </summary>
	internal static string ZipUrl => "https://updates.vendor.example/WeltaVio.Updater.zip";

	/// <summary>
	/// Authenticode verification of the downloaded updater.
	/// A settable property instead of an inline call so the unit tests can replace it.
	/// </summary>
	internal Func<string, bool> VerifyAuthenticode { get; set; } = HasTrustedSignature;

	public UpdaterInstaller(HttpClient httpClient, ILogger<UpdaterInstaller> logger)
		: base(logger, "UpdaterInstaller")
	{
		_httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
	}

	/// <summary>
	/// Test-only override for the pinned publisher thumbprint.
	/// </summary>
	internal static string? TestPinnedThumbprintOverride { get; set; }

	public async Task<string?> EnsureInstalledAsync(CancellationToken cancellationToken = default)
	{
		// When an updater already resolves it is returned as is, so it is never downloaded again
		// or re-verified on this path.
		if (UpdateApplyCoordinator.ResolveUpdaterPath() is { } present)
			return present;

		var target = UpdaterInstallSite.InstallDirectory();
		LogInfo("Updater absent; installing from {ZipUrl} into {Target}", ZipUrl, target);

		// Extract beside the target and swap it in whole, so a crash mid-extraction never leaves a
		// half-built directory that ResolveUpdaterPath would accept on the next start.
		var staging = target + ".incoming";
		try
		{
			// A staging folder left behind by an earlier failed run is cleared first, so no stale
			// file from it can pass the checks below.
			Discard(staging);
			Directory.CreateDirectory(staging);

			await DownloadAndExpandAsync(staging, cancellationToken).ConfigureAwait(false);

			var exe = Path.Combine(staging, "WeltaVio.Updater.exe");
			if (!File.Exists(exe))
			{
				LogError("Downloaded archive contained no {Name}", "WeltaVio.Updater.exe");
				Discard(staging);
				return null;
			}

			// Verify what the network supplied before it is treated as trusted.
			// A captive portal can substitute a payload at this address.
			if (!VerifyAuthenticode(exe))
			{
				LogError("Downloaded updater at {Path} is not validly signed; discarding", exe);
				Discard(staging);
				return null;
			}

			// Directory.Move throws if the target already exists; that lands in the catch below,
			// which discards staging and returns null.
			Directory.Move(staging, target);
			LogInfo("Installed updater at {Target} ({FileCount} files)",
				target, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
			// The path is resolved again rather than built from the exe path, since staging no
			// longer exists after the move.
			return UpdateApplyCoordinator.ResolveUpdaterPath();
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Cancellation is excluded from this catch, so it reaches the caller and the staging
			// folder stays until the next run clears it.
			LogException(ex, "Could not install the updater from {ZipUrl}", ZipUrl);
			Discard(staging);
			return null;
		}
	}

	private async Task DownloadAndExpandAsync(string staging, CancellationToken cancellationToken)
	{
		var archive = Path.Combine(staging, "updater.zip");
		// ResponseHeadersRead streams the body to disk instead of buffering the whole archive in
		// memory.
		using (var response = await _httpClient.GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
		{
			response.EnsureSuccessStatusCode();
			await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
			await using var destination = File.Create(archive);
			await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
		}

		// The archive is extracted into the folder that holds it; overwriteFiles lets entries
		// replace files already in staging.
		ZipFile.ExtractToDirectory(archive, staging, overwriteFiles: true);
		// The zip is removed so that only the extracted files are moved into the target.
		File.Delete(archive);
	}

	/// <summary>
	/// Checks the Authenticode signature of the file, then its signer certificate: its chain is
	/// built with revocation checking, and the signer must be the pinned publisher.
	/// </summary>
	private static bool HasTrustedSignature(string path)
	{
		try
		{
			// The signature must match the file's contents; the certificate read below is only
			// taken from the signature block and holds for a file altered after signing too.
			if (!IsSignatureValid(path))
				return false;

			// The signer certificate embedded in the file.
			using var candidate = X509Certificate.CreateFromSignedFile(path);
			// CreateFromSignedFile gives a plain X509Certificate; the X509Certificate2 copy is
			// what chain building and Thumbprint need.
			using var unverified = new X509Certificate2(candidate);

			// Online revocation checking, excluding the root; revocation that cannot be determined
			// is tolerated, while an element that is actually revoked is refused below.
			using var chain = new X509Chain();
			chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			// The root is left out of revocation checking; the intermediates and the signer are
			// still checked.
			chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
			chain.ChainPolicy.VerificationFlags =
				X509VerificationFlags.IgnoreEndRevocationUnknown |
				X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
				X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
				X509VerificationFlags.IgnoreRootRevocationUnknown;

			// The result of Build is passed on together with ChainStatus, so the pin is only
			// compared when the chain built.
			var chainBuilt = chain.Build(unverified);
			return IsPinnedPublisher(unverified, chainBuilt, chain.ChainStatus);
		}
		catch (Exception)
		{
			// An unsigned or absent file throws. Declining is the safe result.
			return false;
		}
	}

	/// <summary>
	/// WinVerifyTrust with the generic Authenticode policy: the file's hash must match its signature,
	/// which must chain to a trusted root. Revocation is left to the chain built by the caller.
	/// </summary>
	private static bool IsSignatureValid(string path)
	{
		var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
		var pFile = Marshal.AllocHGlobal(fileInfo.Size);
		Marshal.StructureToPtr(fileInfo, pFile, false);
		try
		{
			// UI none (2), revocation none (0), a file (1), no state kept (0).
			var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UIChoice = 2, UnionChoice = 1, File = pFile };
			var genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
			return WinVerifyTrust(IntPtr.Zero, ref genericVerifyV2, ref data) == 0;
		}
		finally
		{
			Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
			Marshal.FreeHGlobal(pFile);
		}
	}

	[DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
	private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WinTrustFileInfo
	{
		public int Size;
		public string FilePath;
		public IntPtr FileHandle;
		public IntPtr KnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct WinTrustData
	{
		public int Size;
		public IntPtr PolicyCallbackData;
		public IntPtr SipClientData;
		public int UIChoice;
		public int RevocationChecks;
		public int UnionChoice;
		public IntPtr File;
		public int StateAction;
		public IntPtr StateData;
		public IntPtr UrlReference;
		public int ProvFlags;
		public int UIContext;
		public IntPtr SignatureSettings;
	}

	/// <summary>
	/// Whether the chain was built with no revoked element and the signer is the pinned publisher,
	/// compared by certificate thumbprint.
	/// </summary>
	internal static bool IsPinnedPublisher(X509Certificate2 signer, bool chainBuilt, IReadOnlyList<X509ChainStatus> chainStatus)
	{
		// A revoked issuer is not the publisher even though the certificate is right.
		if (!chainBuilt || chainStatus.Any(s => s.Status.HasFlag(X509ChainStatusFlags.Revoked)))
			return false;

		// The identity comes from the certificate itself, not from the service's configuration.
		return string.Equals(signer.Thumbprint, TestPinnedThumbprintOverride ?? "E780D932FA62E44CA4E77C098BBD33338C97B08B",
			StringComparison.OrdinalIgnoreCase);
	}

	private void Discard(string directory)
	{
		try
		{
			if (Directory.Exists(directory))
				Directory.Delete(directory, recursive: true);
		}
		catch (Exception ex)
		{
			LogException(ex, "Could not remove {Directory}", directory);
		}
	}
}
