using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using WeltaVio.Core.Models;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The taxonomy of surfaces a WeltaVio installation writes to, split by
/// whether a working copy may own a private instance of them.
///
/// <c>Backups</c> and <c>Databases</c> are machine-scoped and shared by every
/// working copy; every other surface resolves under the working copy's own root.
/// </summary>
/// <remarks>
/// An enum rather than a <c>HashSet</c> of strings, so the classification is
/// exhaustively switched over and a misspelt surface name is a compile error,
/// not a silently-absent override.
/// </remarks>
public static class StorageSurfaceScope
{
	/// <summary>
	/// Only these two surfaces are shared across working copies; adding a surface here moves its
	/// default out of every working copy's root and into the machine root.
	/// </summary>
	private static readonly StorageSurface[] MachineScoped = { StorageSurface.Backups, StorageSurface.Databases };

	/// <summary>Whether the surface is shared by every working copy on the machine.</summary>
	public static bool IsMachineScoped(StorageSurface surface)
		=> MachineScoped.Contains(surface);

	/// <summary>
	/// The root a surface lives under: the machine root itself for a machine-scoped
	/// surface, otherwise the current working copy's root beneath it.
	/// </summary>
	public static string RootFor(string machineRoot, StorageSurface surface)
		=> IsMachineScoped(surface) ? machineRoot : EnvironmentalTruth.RootFor(machineRoot);

	/// <summary>
	/// The root a surface lives under for the named workspace.
	/// </summary>
	public static string RootFor(string machineRoot, StorageSurface surface, string workspace)
		=> IsMachineScoped(surface) ? machineRoot : EnvironmentalTruth.RootFor(machineRoot, workspace);

	/// <summary>
	/// The machine root: a configured override wins over the stored default; with no
	/// stored default the root is resolved from the environment.
	/// </summary>
	public static string ResolveMachineRoot(StorageConfiguration storage)
	{
		ArgumentNullException.ThrowIfNull(storage);
		if (string.IsNullOrWhiteSpace(storage.Default))
			return StorageRoot.Resolve();

		// The override is consulted only once a stored default exists; with no stored default, the
		// environment resolution wins even over a configured override.
		return StorageRootOverride.ConfiguredRoot() ?? storage.Default;
	}

	/// <summary>
	/// Applies a machine root to the configuration and re-derives every surface whose
	/// path is unset or was itself derived from the root.
	/// </summary>
	/// <returns><see langword="true"/> when anything in the configuration changed.</returns>
	public static bool Apply(StorageConfiguration storage, string machineRoot, string workspace)
	{
		ArgumentNullException.ThrowIfNull(storage);
		ArgumentException.ThrowIfNullOrWhiteSpace(machineRoot);

		// Case-insensitive, so re-applying the same root with different casing reports no change
		// and causes no rewrite.
		var changed = !string.Equals(storage.Default, machineRoot, StringComparison.OrdinalIgnoreCase);
		storage.Default = machineRoot;
		foreach (var surface in Enum.GetValues<StorageSurface>())
		{
			// A path the user pointed elsewhere is left alone; only unset paths, or ones shaped
			// like a previous derivation under this root, are re-derived.
			if (IsDerivable(Read(storage, surface), machineRoot, surface))
			{
				// For example, root C:\SH with Logs gives the working copy's root beneath C:\SH,
				// then \Logs; Backups gives C:\SH\Backups directly.
				var derived = Path.Combine(RootFor(machineRoot, surface, workspace), surface.ToString());
				changed |= Assign(storage, surface, derived);
			}
		}
		return changed;
	}

	/// <summary>
	/// A path is derivable when it is unset, or when it is a folder named after the
	/// surface somewhere beneath the machine root.
	/// </summary>
	private static bool IsDerivable(string? path, string machineRoot, StorageSurface surface)
	{
		if (string.IsNullOrWhiteSpace(path))
			return true;

		// Normalising and trimming the separator lets "C:\SH\Logs\" and "C:\SH\Logs" compare
		// equal.
		var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		if (!string.Equals(Path.GetFileName(fullPath), surface.ToString(), StringComparison.OrdinalIgnoreCase))
			return false;

		var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(machineRoot));
		// The separator check stops C:\SH2\Logs counting as beneath C:\SH; the length check
		// guarantees the indexed character exists.
		return fullPath.Length > rootPath.Length
			&& fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
			&& fullPath[rootPath.Length] == Path.DirectorySeparatorChar;
	}

	/// <summary>
	/// The usable path for a surface: the configured one when set, otherwise the
	/// default under the resolved root for the current workspace.
	/// </summary>
	public static string Resolve(StorageConfiguration storage, StorageSurface surface)
	{
		ArgumentNullException.ThrowIfNull(storage);
		var configured = Read(storage, surface);
		if (!string.IsNullOrWhiteSpace(configured))
			return configured;

		// The default is computed on each call and is not stored, so Resolve never mutates the
		// configuration.
		return Path.Combine(
			RootFor(ResolveMachineRoot(storage), surface, EnvironmentalTruth.CurrentWorkspace),
			surface.ToString());
	}

	/// <summary>The configured path for a surface, as stored.</summary>
	public static string? Read(StorageConfiguration storage, StorageSurface surface)
	{
		ArgumentNullException.ThrowIfNull(storage);
		return surface switch
		{
			StorageSurface.Backups => storage.Backups,
			StorageSurface.Databases => storage.Databases,
			StorageSurface.Reports => storage.Reports,
			StorageSurface.Logs => storage.Logs,
			StorageSurface.Attachments => storage.Attachments,
			StorageSurface.Thumbnails => storage.Thumbnails,
			_ => throw new ArgumentOutOfRangeException(nameof(surface), surface, null),
		};
	}

	/// <summary>Removes the configured path for a surface, so it resolves to its default.</summary>
	public static void Clear(StorageConfiguration storage, StorageSurface surface)
		=> Write(storage, surface, null);

	private static bool Assign(StorageConfiguration storage, StorageSurface surface, string value)
	{
		// Equal ignoring case counts as unchanged, which keeps Apply's change flag false for a
		// casing-only difference.
		if (string.Equals(Read(storage, surface), value, StringComparison.OrdinalIgnoreCase))
			return false;

		Write(storage, surface, value);
		return true;
	}

	private static void Write(StorageConfiguration storage, StorageSurface surface, string? value)
	{
		ArgumentNullException.ThrowIfNull(storage);
		switch (surface)
		{
			case StorageSurface.Backups:
				storage.Backups = value;
				return;
			case StorageSurface.Databases:
				storage.Databases = value;
				return;
			case StorageSurface.Reports:
				storage.Reports = value;
				return;
			case StorageSurface.Logs:
				storage.Logs = value;
				return;
			case StorageSurface.Attachments:
				storage.Attachments = value;
				return;
			case StorageSurface.Thumbnails:
				storage.Thumbnails = value;
				return;
			default:
				// Read and Write must list the same surfaces; a new enum member reaches this throw
				// until both switches handle it.
				throw new ArgumentOutOfRangeException(nameof(surface), surface, null);
		}
	}
}

/// <summary>
/// Finds which process is listening on a local IPv4 TCP port.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TcpPortOwner
{
	private const int AfInet = 2;
	private const int TcpTableOwnerPidListener = 3;
	/// <summary>
	/// The size probe returns this code on success, because a zero-length buffer is always too
	/// small.
	/// </summary>
	private const int ErrorInsufficientBuffer = 122;

	[DllImport("iphlpapi.dll", SetLastError = true)]
	private static extern int GetExtendedTcpTable(
		IntPtr tcpTable,
		ref int tcpTableLength,
		bool sort,
		int ipVersion,
		int tableClass,
		int reserved);

	/// <summary>
	/// Returns the process ID listening on the specified TCP port, or <see langword="null"/> when no result can be determined.
	/// </summary>
	public static int? FindListeningProcessId(int port)
	{
		var length = 0;
		var result = GetExtendedTcpTable(IntPtr.Zero, ref length, false, AfInet, TcpTableOwnerPidListener, 0);
		// ERROR_INSUFFICIENT_BUFFER is the expected size probe; other non-zero results mean the
		// operating-system table cannot be trusted and the owner is reported as unknown.
		if (result is not (0 or ErrorInsufficientBuffer) || length <= 0)
			return null;
		var tablePointer = Marshal.AllocHGlobal(length);
		try
		{
			// The table can grow between the probe and this call; a failure here yields null and
			// the call is not retried.
			if (GetExtendedTcpTable(tablePointer, ref length, false, AfInet, TcpTableOwnerPidListener, 0) != 0)
				return null;

			// The table starts with a 32-bit row count, and the rows follow directly after it.
			var count = Marshal.ReadInt32(tablePointer);
			var rowSize = Marshal.SizeOf<TcpRowOwnerPid>();
			for (var index = 0; index < count; index++)
			{
				var rowPointer = IntPtr.Add(tablePointer, sizeof(int) + index * rowSize);
				var row = Marshal.PtrToStructure<TcpRowOwnerPid>(rowPointer);
				if (LocalPortOf(row) == port)
					return (int)row.OwningPid;
			}
			return null;
		}
		finally
		{
			Marshal.FreeHGlobal(tablePointer);
		}
	}

	private static int LocalPortOf(TcpRowOwnerPid row)
		=> IPAddress.NetworkToHostOrder((short)(row.LocalPort & 0xFFFF)) & 0xFFFF;

	/// <summary>
	/// The field order and width must match the native row, or every offset computed above is
	/// wrong.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct TcpRowOwnerPid
	{
		public uint State;
		public uint LocalAddr;
		public uint LocalPort;
		public uint RemoteAddr;
		public uint RemotePort;
		public uint OwningPid;
	}
}
