namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// A device paired in lockdown's record. <paramref name="WifiMac"/> is lockdown's
/// own WiFiAddress—the authoritative MAC resolution uses to mark a matched wired
/// device's wireless twin.
/// </summary>
/// <param name="Udid">The paired device's UDID.</param>
/// <param name="WifiMac">Lockdown's WiFiAddress in "aa:bb:cc:dd:ee:ff" form.</param>
public sealed record PairedDevice(string Udid, string WifiMac);
