using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Infrastructure;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Windows native toast notification service.
/// Provides toast notifications via Windows Action Center.
/// </summary>
public class WindowsNotificationService : ComponentBase, INotificationService
{
	/// <summary>Toast action argument: open and focus the tray app's dashboard.</summary>
	internal const string ToastOpenHost = "open";
	/// <summary>
	/// This and ToastOpenHost form the activation path, for example
	/// "&lt;scheme&gt;://open/Devices".
	/// </summary>
	internal const string ToastOpenSection = "Devices";
	private static string OpenAppAction =>
		$"{Shared.Environment.EnvironmentalTruth.ActivationScheme}://{ToastOpenHost}/{ToastOpenSection}";
	private const string DismissAction = "action=dismiss";
	/// <summary>
	/// AUMID applied to toasts from an unpackaged deployment.
	/// </summary>
	internal const string UnpackagedAumid = "WeltaVio.Service";

	/// <summary>Application id of the shell app inside the package.</summary>
	internal const string PackageApplicationId = "ShellApp";

	/// <summary>Probe budget for confirming a toast reached the Action Center.</summary>
	internal const int VisibilityProbeAttempts = 5;

	/// <summary>Delay between visibility probes.</summary>
	internal const int VisibilityProbeIntervalMs = 40;

	/// <summary>
	/// The AUMID toasts are filed under.
	/// Test seam only.
	/// </summary>
	internal string NotifierAumid => _aumid;
	/// <summary>The identity these toasts will be filed under, resolved once at construction.</summary>
	private readonly string _aumid;
	private readonly IConfigurationManager _configurationManager;
	// Tracks last notification time per event type + device for cooldown
	private readonly System.Collections.Concurrent.ConcurrentDictionary<(string EventType, string DeviceUdid), DateTime> _lastNotificationTimes = new();

	// Tracks active toast notifications for dismissal (tag -> notification)
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ToastNotification> _activeNotifications = new();

	/// <summary>AUMID visible in Windows Action Center for packaged deployments.</summary>
	// MSIX shell app AUMID: PackageFamilyName + "!ShellApp"
	private static string? ReadPackageAumid()
	{
		if (!OperatingSystem.IsWindows())
			return null;
		try
		{
			// Package.Current throws in a process without package identity; the catch turns that
			// into the unpackaged fallback.
			return Windows.ApplicationModel.Package.Current.Id.FamilyName + "!ShellApp";
		}
		catch
		{
			// Unpackaged deployment falls back to UnpackagedAumid.
			return null;
		}
	}

	/// <summary>
	/// Toasts exist only in an interactive Windows session. Elsewhere no WinRT type is touched: a WinRT
	/// call off Windows leaves a module whose finalizer ends the process.
	/// </summary>
	private static bool IsToastSession => OperatingSystem.IsWindows() && Environment.UserInteractive;

	public WindowsNotificationService(
		ILogger<WindowsNotificationService> logger,
		IConfigurationManager configurationManager)
		: this(logger, configurationManager, ReadPackageAumid)
	{
	}

	/// <summary>
	/// Which identity will head the toasts - tests assert the result, not the probe that produced it.
	/// </summary>
	internal WindowsNotificationService(
		ILogger<WindowsNotificationService> logger,
		IConfigurationManager configurationManager,
		Func<string?> packageAumidProbe)
		: base(logger, "Notifications")
	{
		_configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
		ArgumentNullException.ThrowIfNull(packageAumidProbe);

		// Initialize AUMID based on deployment type.
		// MSIX has package identity; unpackaged processes use the Win32 identity.
		var msixAumid = packageAumidProbe();
		// Every later Show, Hide, History call and the registry step below use this one value,
		// resolved once here.
		_aumid = msixAumid ?? UnpackagedAumid;
		LogInfo("Toast identity: {Aumid} ({Kind})", _aumid,
			msixAumid == null ? "unpackaged" : "package identity");

		// Register AUMID in registry for toast notifications to work when unpackaged
		if (IsToastSession && msixAumid == null)
		{
			try
			{
				using var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\AppUserModelId\\WeltaVio.Service");
				key.SetValue("DisplayName", "WeltaVio");
				LogDebug("Registered toast AUMID '{Aumid}' with DisplayName 'WeltaVio'", UnpackagedAumid);
			}
			catch (Exception ex)
			{
				LogDebug("Failed to register toast AUMID (non-critical): {Error}", ex.Message);
			}
		}

		// Clear toast notification history on startup in interactive session
		if (IsToastSession)
		{
			try
			{
				// Clearing here removes toasts from an earlier process, whose ToastNotification
				// objects are no longer in _activeNotifications.
				ToastNotificationManager.History.Clear(_aumid);
				LogInfo("Cleared stale toast notifications from previous session");
			}
			catch (Exception ex)
			{
				LogDebug("Failed to clear notification history on startup (non-critical): {Error}", ex.Message);
			}
		}
	}

	/// <summary>
	/// The cancellation token is accepted but never passed to ShowToastAsync, so a toast cannot be
	/// cancelled once it is requested.
	/// </summary>
	public async Task SendInfoNotificationAsync(
		string title,
		string message,
		NotificationMode mode,
		CancellationToken cancellationToken = default,
		Device? device = null)
	{
		if (string.IsNullOrWhiteSpace(title))
			throw new ArgumentException("Title cannot be null or whitespace.", nameof(title));
		if (string.IsNullOrWhiteSpace(message))
			throw new ArgumentException("Message cannot be null or whitespace.", nameof(message));

		await ShowToastAsync(title, message, mode, device: device);
	}

	/// <summary>
	/// Send an info notification with custom dismissal tag.
	/// The tag allows later dismissal of the notification.
	/// </summary>
	public async Task SendInfoNotificationAsync(
		string title,
		string message,
		NotificationMode mode,
		string tag,
		CancellationToken cancellationToken = default,
		Device? device = null)
	{
		if (string.IsNullOrWhiteSpace(title))
			throw new ArgumentException("Title cannot be null or whitespace.", nameof(title));
		if (string.IsNullOrWhiteSpace(message))
			throw new ArgumentException("Message cannot be null or whitespace.", nameof(message));

		await ShowToastAsync(title, message, mode, tag, device);
	}

	public async Task SendErrorNotificationAsync(
		string title,
		string message,
		NotificationMode mode,
		CancellationToken cancellationToken = default,
		Device? device = null)
	{
		if (string.IsNullOrWhiteSpace(title))
			throw new ArgumentException("Title cannot be null or whitespace.", nameof(title));
		if (string.IsNullOrWhiteSpace(message))
			throw new ArgumentException("Message cannot be null or whitespace.", nameof(message));

		await ShowToastAsync(title, message, mode, device: device);
	}

	/// <summary>
	/// Dismiss (hide) a specific toast notification by tag.
	/// </summary>
	public void DismissNotification(string tag)
	{
		if (!IsToastSession)
			return;

		try
		{
			// Try to hide from active notifications (in-memory)
			if (_activeNotifications.TryRemove(tag, out var notification))
			{
				var notifier = ToastNotificationManager.CreateToastNotifier(_aumid);
				notifier.Hide(notification);
				LogDebug("Toast notification hidden: {Tag}", tag);
			}

			// Hide() hides the notification, but it still appears in History.GetHistory() - use Remove() to clean it up
			ToastNotificationManager.History.Remove(tag, string.Empty, _aumid);
		}
		catch (Exception ex)
		{
			LogDebug("Failed to dismiss toast notification (non-critical): {Tag} - {Error}", tag, ex.Message);
		}
	}

	/// <summary>
	/// Check if a notification is still tracked as active.
	/// </summary>
	public bool IsNotificationActive(string tag)
	{
		// This only shows in-memory tracking: a toast that timed out or was closed from the Action
		// Center still counts as active.
		return _activeNotifications.ContainsKey(tag);
	}

	/// <summary>
	/// Check whether a toast with the given tag is currently visible in the OS Action Center.
	/// Unlike <see cref="IsNotificationActive"/>, this reads the OS history directly so that
	/// it returns false after the duration window expires or the user dismisses the toast.
	/// Used by callers that need to decide whether a notification is still on-screen.
	/// </summary>
	public bool IsNotificationVisible(string tag)
	{
		if (!IsToastSession)
			return false;
		try
		{
			var history = ToastNotificationManager.History.GetHistory(_aumid);
			// A null tag only matches a history entry whose Tag is null.
			return history.Any(n => n.Tag == tag);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Reset cooldown for a specific event type so the next notification isn't blocked by a leftover cooldown entry.
	/// </summary>
	public void ResetCooldown(string eventType)
	{
		// Removing entries while enumerating Keys is allowed on ConcurrentDictionary; the
		// enumeration is a moving snapshot, not a lock.
		foreach (var key in _lastNotificationTimes.Keys)
		{
			if (key.EventType == eventType)
				_lastNotificationTimes.TryRemove(key, out _);
		}
	}

	/// <summary>
	/// Check cooldown for a specific device and event type
	/// Returns true if notification should be shown, false if in cooldown
	/// </summary>
	public bool CheckCooldown(string eventType, string deviceUdid, int cooldownMinutes)
	{
		var key = (eventType, deviceUdid);
		var now = DateTime.UtcNow;

		if (_lastNotificationTimes.TryGetValue(key, out var lastTime))
		{
			var elapsed = now - lastTime;
			// A cooldown of zero or less never blocks. With 10 minutes, a second call 9.5 minutes
			// after the first returns false.
			if (elapsed.TotalMinutes < cooldownMinutes)
			{
				// A blocked call does not refresh the timestamp, so the window runs from the last
				// notification actually allowed.
				return false; // Still in cooldown
			}
		}

		// Check and store are two separate steps, so two threads calling together for the same key
		// can both get true.
		_lastNotificationTimes[key] = now; // Update last notification time
		return true;
	}

	/// <summary>The toast title for a workspace.</summary>
	/// <remarks>
	/// The workspace is bracketed and placed first, where a truncated notification still shows it.
	/// <c>default</c> stays unbracketed: it is the "no workspace" value.
	/// </remarks>
	internal static string WithWorkspace(string title, string? workspace)
	{
		// With workspace "lab", title "Disconnected" becomes "[lab] Disconnected"; null,
		// whitespace or exactly "default" leaves it unchanged.
		if (string.IsNullOrWhiteSpace(workspace) || string.Equals(workspace, "default", StringComparison.Ordinal))
		{
			return title;
		}
		return $"[{workspace}] {title}";
	}

	/// <summary>
	/// Confirm the toast is actually in the Action Center, within <see cref="VisibilityProbeAttempts"/>.
	/// Returns at the first confirmation.
	/// </summary>
	private bool WaitForVisible(string tag)
	{
		// Outside an interactive session nothing can be shown, so the probe reports success
		// instead of warning.
		if (!IsToastSession)
			return true;
		// Five probes 40 ms apart, plus one final check, is at most about 200 ms of sleep on the
		// Task.Run thread.
		for (int attempt = 0; attempt < VisibilityProbeAttempts; attempt++)
		{
			if (IsNotificationVisible(tag))
				return true;
			Thread.Sleep(VisibilityProbeIntervalMs);
		}
		return IsNotificationVisible(tag);
	}

	internal static string BuildToastXml(string title, string message, NotificationMode mode)
	{
		var builder = new ToastContentBuilder()
			.AddText(WithWorkspace(title, Shared.Environment.EnvironmentalTruth.CurrentWorkspace))
			.AddText(message)
			.SetProtocolActivation(new Uri(OpenAppAction))
			.AddButton("Open App", ToastActivationType.Protocol, OpenAppAction)
			.AddButton("Dismiss", ToastActivationType.Background, DismissAction);

		if (mode == NotificationMode.Audible)
		{
			// The Reminder scenario with sound applies only to Audible; other modes get a plain
			// toast with no audio.
			builder = builder.SetToastScenario(ToastScenario.Reminder)
				.AddAudio(new Uri("ms-winsoundevent:Notification.Default"), loop: false);
		}

		return builder.GetToastContent().GetContent();
	}

	/// <summary>
	/// Show a Windows toast notification in Session 1 (user session)
	/// Gracefully handles Session 0 (service session) — logs to ILogger instead
	/// </summary>
	private async Task ShowToastAsync(
		string title,
		string message,
		NotificationMode mode,
		string? tag = null,
		Device? device = null)
	{
		// The work runs on the thread pool because WaitForVisible blocks with Thread.Sleep.
		await Task.Run(() =>
		{
			// Check if running in interactive session (Session 1)
			// Session 0 (service session) cannot display user notifications
			if (!IsToastSession)
			{
				LogInfo(device, "Running in non-interactive session (Session 0), skipping toast display (mode={Mode})", mode);
				return;
			}

			try
			{
				// Create XML content for the toast
				var doc = new XmlDocument();
				doc.LoadXml(BuildToastXml(title, message, mode));
				var toast = new ToastNotification(doc);

				// Set tag for dismissal if provided
				if (tag != null)
				{
					// The tag has to be set before Show; the OS uses it for Hide, History.Remove
					// and the visibility lookup.
					toast.Tag = tag;
				}

				// Show the toast notification
				var notifier = ToastNotificationManager.CreateToastNotifier(_aumid);
				notifier.Show(toast);

				// Store for potential dismissal if tag is provided
				var activeToast = tag != null ? toast : null;
				if (tag != null && activeToast != null)
				{
					// A repeated tag replaces the earlier entry here, so only the most recent
					// toast with that tag can be hidden through it.
					_activeNotifications[tag] = activeToast;

					// Clean up when dismissed
					// Capture tag for closure to avoid captured mutable variable warning
					string capturedTag = tag;
					activeToast.Activated += (_, args) =>
					{
						var toastActivatedEventArgs = args as ToastActivatedEventArgs;
						var arguments = toastActivatedEventArgs?.Arguments ?? string.Empty;
						// Only the Dismiss button's argument starts cleanup; the body click and
						// the "Open App" button leave the entry tracked.
						if (arguments == DismissAction)
						{
							DismissNotification(capturedTag);
							LogDebug("Notification explicitly dismissed by user via Dismiss button: tag={Tag}", capturedTag);
						}
					};

					LogInfo(device, "Toast notification stored for dismissal: tag={Tag}", tag);
				}

				// Show() returning does not mean the toast is displayed - Windows drops toasts from an
				// AUMID it cannot resolve without raising anything. Confirm the toast is actually present
				// in the Action Center.
				if (tag != null && !WaitForVisible(tag))
				{
					LogWarning(device, "Toast notification was accepted but never reached the notification centre — Windows discarded it (mode={Mode}, tag={Tag}, aumid={Aumid})", mode, tag, _aumid);
				}
				else if (tag != null)
				{
					LogInfo(device, "Toast notification shown (mode={Mode}, tag={Tag})", mode, tag);
				}
				else
				{
					// Untagged notifications cannot be looked up in the history, so they are not verified.
					LogInfo(device, "Toast notification submitted unverified (untagged, mode={Mode})", mode);
				}
			}
			catch (Exception ex)
			{
				LogException(ex, device, "Failed to show toast notification (mode={Mode})", mode);
				// Don't rethrow - notifications are non-critical
			}
		});
	}
}
