using System.IO;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Core.Models;

/// <summary>
/// File system storage paths configuration
/// </summary>
public class StorageConfiguration
{
	/// <summary>
	/// Default storage location. Falls back to the resolved storage root if not set.
	/// </summary>
	public string? Default { get; set; }

	/// <summary>
	/// Directory for backup storage. Falls back to &lt;Default&gt;/Backups if not set.
	/// </summary>
	public string? Backups { get; set; }

	/// <summary>
	/// Directory for extracted databases. Falls back to &lt;Default&gt;/Databases if not set.
	/// </summary>
	public string? Databases { get; set; }

	/// <summary>
	/// Directory for generated reports. Falls back to &lt;Default&gt;/Reports if not set.
	/// </summary>
	public string? Reports { get; set; }

	/// <summary>
	/// Directory for diagnostic/service logs. Falls back to &lt;Default&gt;/Logs if not set.
	/// </summary>
	public string? Logs { get; set; }

	/// <summary>
	/// Directory for attachments. Falls back to &lt;Default&gt;/Attachments if not set.
	/// </summary>
	public string? Attachments { get; set; }

	/// <summary>
	/// Directory for generated thumbnails. Falls back to &lt;Default&gt;/Thumbnails if not set.
	/// </summary>
	public string? Thumbnails { get; set; }

	/// <summary>
	/// Busy timeout for SQLite database operations (milliseconds)
	/// </summary>
	public int DatabaseBusyTimeoutMs { get; set; } = 10000;

	/// <summary>
	/// Maximum thumbnail cache size in bytes. 0 = unlimited.
	/// </summary>
	public long ThumbnailCacheMaxBytes { get; set; } = 1024L * 1024L * 1024L;

	/// <summary>
	/// Creates a copy so callers can persist configuration without mutating the live instance.
	/// </summary>
	public StorageConfiguration Clone()
	{
		// MemberwiseClone suffices here because every field is a string or a value type, so the
		// copy shares no mutable state with the original.
		return (StorageConfiguration)this.MemberwiseClone();
	}

	/// <summary>
	/// Fills empty per-folder paths relative to resolved <see cref="Default"/>.
	/// </summary>
	/// <returns>True when any path was assigned.</returns>
	public bool BackfillFromDefault()
	{
		// A blank Default is resolved but never written back, so Default stays empty and a later
		// change to the resolved root does not update folders already filled.
		var resolvedDefault = string.IsNullOrWhiteSpace(this.Default) ? StorageRoot.Resolve() : this.Default!;
		var changed = false;

		// Whitespace-only paths count as unset and are overwritten just like null ones.
		if (string.IsNullOrWhiteSpace(this.Backups))
		{
			// Example: a Default of D:\Data gives D:\Data\Backups. Paths that are already set are
			// kept even when Default changes.
			this.Backups = Path.Combine(resolvedDefault, "Backups");
			changed = true;
		}

		if (string.IsNullOrWhiteSpace(this.Databases))
		{
			this.Databases = Path.Combine(resolvedDefault, "Databases");
			changed = true;
		}

		if (string.IsNullOrWhiteSpace(this.Reports))
		{
			this.Reports = Path.Combine(resolvedDefault, "Reports");
			changed = true;
		}

		if (string.IsNullOrWhiteSpace(this.Logs))
		{
			this.Logs = Path.Combine(resolvedDefault, "Logs");
			changed = true;
		}

		if (string.IsNullOrWhiteSpace(this.Attachments))
		{
			this.Attachments = Path.Combine(resolvedDefault, "Attachments");
			changed = true;
		}

		if (string.IsNullOrWhiteSpace(this.Thumbnails))
		{
			this.Thumbnails = Path.Combine(resolvedDefault, "Thumbnails");
			changed = true;
		}

		// True tells the caller the configuration now holds new paths that may need persisting;
		// false means all six were already set.
		return changed;
	}
}
