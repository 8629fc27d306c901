using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Diagnostics;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Gathers write-virtualization evidence for a storage root.
///
/// A probe file with a random per-call name is created under the root, Windows is asked where the
/// file actually landed, and the two paths are compared. The probe file is deleted in a finally, so a
/// leftover never skews the next probe. Unpackaged processes are never virtualized and are not probed;
/// when the package identity cannot be read, the answer is <c>unknown</c>.
/// </summary>
public sealed class WriteVirtualizationProbe
{
	private readonly ILogger _logger;

	public WriteVirtualizationProbe(ILogger logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// 15700L. The app-model error code meaning the process has no package identity - a normal
	/// answer for an unpackaged deployment, and the reason <see cref="PackageIdentityReading.Unpackaged"/> exists.
	/// </summary>
	private const int AppModelErrorNoPackage = 15700;

	[DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFamilyName", CharSet = CharSet.Unicode)]
	private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder? name);

	[DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetFinalPathNameByHandleW(SafeHandle handle, StringBuilder path, int length, int flags);

	/// <summary>
	/// Reads the process's package identity.
	/// The call is wrapped because the import itself can fail.
	/// </summary>
	public PackageIdentityReading ReadPackageIdentity()
	{
		try
		{
			var length = 0;
			// The first call passes no buffer and only fills in length, the size needed for the
			// second call.
			var status = GetCurrentPackageFamilyName(ref length, null);
			// 15700L is APPMODEL_ERROR_NO_PACKAGE - the ordinary unpackaged answer.
			if (status == AppModelErrorNoPackage)
				return PackageIdentityReading.Unpackaged;
			var buffer = new StringBuilder(length);
			return GetCurrentPackageFamilyName(ref length, buffer) == 0
				? new PackageIdentityReading(true, buffer.ToString())
				: new PackageIdentityReading(true, null);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
		{
			// A throw means the package API is broken, which is NOT unpackaged. "Cannot tell" is the only honest report.
			_logger.LogDebug(ex, "The app-model package API is unavailable");
			return PackageIdentityReading.Unknown;
		}
	}

	/// <summary>
	/// Makes the write and asks the kernel where the file landed.
	/// The write goes through <c>FileStream</c>, so it is treated like the service's own writes.
	/// </summary>
	public WriteVirtualizationReading Probe(string? storageRoot, PackageIdentityReading identity,
		Func<string, string?>? locateWrite = null, string location = "root")
	{
		// Records WHICH position this was asked about - the storage root itself, or a known folder.
		if (!identity.IsKnown)
			return new WriteVirtualizationReading("unknown", null, location);

		// Unpackaged code never virtualizes.
		if (!identity.HasIdentity)
			return new WriteVirtualizationReading("not-applicable", null, location);

		if (string.IsNullOrWhiteSpace(storageRoot))
			return new WriteVirtualizationReading("unknown", null, location);

		// A fresh GUID name means an earlier leftover cannot clash, and CreateNew fails instead of
		// reusing an existing file.
		var probeFile = Path.Combine(storageRoot, $".virt-probe-{Guid.NewGuid():N}");
		try
		{
			// Directory.CreateDirectory is idempotent, so CreateNew below is what detects a collision.
			Directory.CreateDirectory(storageRoot);
			using (new FileStream(probeFile, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite))
			{
				// Creating the file is the write; nothing is written into it.
			}

			// The locateWrite parameter takes the place of the kernel lookup when supplied; a null
			// result is inconclusive, not a mismatch.
			var landed = (locateWrite ?? LocateWrite)(probeFile);
			if (landed == null)
				return new WriteVirtualizationReading("unknown", null, location);

			return PathsAgree(landed, probeFile)
				? new WriteVirtualizationReading("not-virtualized", null, location)
				: new WriteVirtualizationReading(
					"virtualized", ShapeEffectivePath(landed), location);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			// The probe is evidence, never load-bearing. An access failure can itself be a virtualization
			// artifact, so the caller must not read this as "the candidate root is safe".
			_logger.LogDebug(ex, "Could not probe for write virtualization");
			return new WriteVirtualizationReading("unknown", null, location);
		}
		finally
		{
			// This runs on every path, including the early unknown result when the location could
			// not be found.
			TryDelete(probeFile);
		}
	}

	/// <summary>
	/// Probes both known folders an export root can live under: Local AppData and the user profile.
	/// </summary>
	public IReadOnlyList<WriteVirtualizationReading> ProbeKnownRoots(
		PackageIdentityReading identity, Func<string, string?>? locateWrite = null)
		=> [
			ProbeKnownRoot(Shared.Environment.EnvironmentalTruth.LocalAppDataFolder(), "localappdata", identity, locateWrite),
			ProbeKnownRoot(Shared.Environment.EnvironmentalTruth.UserProfileFolder(), "userprofile", identity, locateWrite),
		];

	private WriteVirtualizationReading ProbeKnownRoot(
		string baseDirectory, string location, PackageIdentityReading identity, Func<string, string?>? locateWrite)
	{
		if (string.IsNullOrWhiteSpace(baseDirectory))
			return new WriteVirtualizationReading("unknown", null, location);

		// The probe runs in its own uniquely named directory under the application's folder,
		// which is removed again afterwards.
		var storageRoot = Path.Combine(baseDirectory, "WeltaVio");
		// Each call gets its own subfolder, so the probe never writes straight into the
		// application's real folder.
		var probeRoot = Path.Combine(storageRoot, $".virt-probe-{Guid.NewGuid():N}");
		try
		{
			return Probe(probeRoot, identity, locateWrite, location);
		}
		finally
		{
			// Only the probe subfolder is removed; the WeltaVio folder made by CreateDirectory in
			// Probe stays.
			TryRemoveDirectory(probeRoot);
		}
	}

	/// <summary>
	/// Asks Windows where the file actually lives - <c>GetFinalPathNameByHandle</c> on an open handle.
	/// No path is recomputed in managed code: this answer is the kernel's own.
	/// </summary>
	private string? LocateWrite(string probeFile)
	{
		try
		{
			// Read access: this only reads the handle back.
			using var handle = File.OpenHandle(
				probeFile, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None, 0);
			// The handle stays open during the lookup, so the path returned is the file the handle
			// actually points to.
			var landed = ResolveFinalPath(handle);
			// Strip the device prefix Windows prepends so the value is comparable and persistable.
			return landed is null ? null : StripDevicePrefix(landed);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// An inconclusive read is reported as unknown rather than turned into a guess.
			_logger.LogDebug(ex, "Could not resolve the probe file's final path");
			return null;
		}
	}

	/// <summary>
	/// <c>GetFinalPathNameByHandle</c>, answered by the OS.
	/// </summary>
	private static string? ResolveFinalPath(SafeHandle handle)
	{
		var buffer = new StringBuilder(1024);
		// Flags 0 asks for the normalized path with a drive letter, which is why only the \\?\
		// prefix has to be stripped.
		var written = GetFinalPathNameByHandleW(handle, buffer, buffer.Capacity, 0);
		// Zero is failure, and capacity OR MORE is also failure - the return value is then the
		// buffer size required, so the path did not fit. Inconclusive is the honest result.
		return written <= 0 || written >= buffer.Capacity ? null : buffer.ToString();
	}

	/// <summary>
	/// <c>\\?\C:\...</c> -> <c>C:\...</c>, so the reported path is the one every other surface already uses.
	/// </summary>
	private static string StripDevicePrefix(string path)
	{
		// Kernel paths carry the extended-length prefix, which persisted store paths do not.
		const string simple = @"\\?\";
		// Only the plain \\?\ prefix is removed; a \\?\UNC\ path keeps a form that will not match
		// the requested path.
		return path.StartsWith(simple, System.StringComparison.Ordinal) ? path.Substring(simple.Length) : path;
	}

	/// <summary>
	/// Whether the write landed where it was requested.
	/// </summary>
	private static bool PathsAgree(string landed, string requested)
		// GetFullPath on both sides normalises the paths before they are compared.
		=> string.Equals(
			System.IO.Path.GetFullPath(landed).TrimEnd('\\'),
			System.IO.Path.GetFullPath(requested).TrimEnd('\\'),
			StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Shapes the landed path the way persisted store paths are shaped: beneath the Packages folder only
	/// the first levels are kept, so no probe-specific name is reported.
	/// </summary>
	private static string ShapeEffectivePath(string landed)
	{
		var path = landed.Replace('/', '\\');
		// Everything before the Packages folder is ordinary per-user path.
		const string packages = @"\Packages\";
		var index = path.IndexOf(packages, StringComparison.OrdinalIgnoreCase);
		// Without a Packages segment, only the directory that holds the probe file is shaped and
		// reported.
		if (index < 0)
			return ExtractionDiagnosticsReport.ShapeStorageRoot(System.IO.Path.GetDirectoryName(path));

		var head = ExtractionDiagnosticsReport.ShapeStorageRoot(path.Substring(0, index + 1));
		var tail = path.Substring(index + 1).Split('\\', StringSplitOptions.RemoveEmptyEntries);
		// Three levels: the Packages folder, the package's own folder, and one level below it.
		var shaped = tail.Length >= 3 ? string.Join('\\', tail.Take(3)) + @"\..." : string.Join('\\', tail);
		return head.TrimEnd('\\') + @"\" + shaped;
	}

	/// <summary>Deletes the probe's own container directory again.</summary>
	private void TryRemoveDirectory(string probeRoot)
	{
		try
		{
			if (Directory.Exists(probeRoot))
				Directory.Delete(probeRoot, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Busy or not accessible; what remains is inert.
			_logger.LogDebug(ex, "Could not remove the write-virtualization probe directory");
		}
	}

	/// <summary>
	/// Deletes the probe file.
	/// </summary>
	private void TryDelete(string probeFile)
	{
		try
		{
			if (File.Exists(probeFile))
				File.Delete(probeFile);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Inert leftover, never read back: the name is unique.
			_logger.LogDebug(ex, "Could not remove the write-virtualization probe file");
		}
	}
}
