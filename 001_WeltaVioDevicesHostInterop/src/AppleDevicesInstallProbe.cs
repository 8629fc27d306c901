using System;
using System.Linq;
using Windows.Management.Deployment;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop;

/// <summary>
/// Determines whether the <c>Apple Devices</c> desktop app is installed for the current
/// user, using the Windows Package Manager API
/// (<c>Windows.Management.Deployment.PackageManager.FindPackagesForUser</c>).
/// <para>
/// This is intentionally best-effort and <strong>fails closed</strong> (treats the app as
/// installed) on any exception, for hosts where the package query is unavailable.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")] // PackageManager.FindPackagesForUser requires Windows 10 1809 build 17763 or later
public class AppleDevicesInstallProbe : IAppleDevicesInstallProbe
{
    // Package Family Name for the Apple Devices desktop app.
    private const string AppleDevicesPackageFamilyName = "AppleInc.AppleDevices_nzyj5cx40ttqa";

    /// <summary>
    /// Returns <c>true</c> when the Apple Devices desktop app is installed for the current user.
    /// Fails closed: on any exception the call returns <c>true</c>.
    /// </summary>
    public bool IsAppleDevicesInstalled()
    {
        // Any failure inside the query reports the app as installed, so a false result means the
        // package query succeeded and found no matching package.
        return Evaluate(QueryPackageFamily);
    }

    /// <summary>
    /// The pure evaluation behind <see cref="IsAppleDevicesInstalled"/>. Accepts the package
    /// probe as a delegate so tests can exercise the fail-closed path without touching the real
    /// Windows Package Manager API: any exception becomes <c>true</c> so the app is treated as
    /// installed.
    /// </summary>
    internal static bool Evaluate(Func<bool> packageProbe)
    {
        try
        {
            return packageProbe();
        }
        catch (Exception)
        {
            // Every exception type is caught, including a failure to construct PackageManager, not
            // only failures of the query itself.
            return true; // fail-closed: API inaccessible, assume installed
        }
    }

    /// <summary>Real package query.</summary>
    private static bool QueryPackageFamily()
    {
        // Constructing PackageManager can itself throw where the package API is unavailable;
        // Evaluate turns that into true.
        var manager = new PackageManager();

        // Empty user SID → "current user" context.
        // A removed/uninstalled package naturally returns no entries.
        return manager.FindPackagesForUser(string.Empty, AppleDevicesPackageFamilyName).Any();
    }
}
