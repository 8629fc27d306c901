namespace WeltaVio.Service.IPC;

/// <summary>
/// Builds the per-device SignalR group key used to scope redaction activity
/// broadcasts.
/// </summary>
public static class RedactionGroup
{
    /// <summary>
    /// Group names for other scopes must not start with this prefix, or they would collide with
    /// device groups.
    /// </summary>
    public const string Prefix = "device:";

    /// <summary>
    /// For device id "abc" the key is "device:abc". Joining code must build the key the same way
    /// for clients to be reached.
    /// </summary>
    public static string Key(string deviceUdid) => Prefix + deviceUdid;
}
