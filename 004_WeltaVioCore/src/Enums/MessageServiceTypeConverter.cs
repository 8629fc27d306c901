namespace WeltaVio.Core.Enums;

/// <summary>
/// Canonical parser for the wire-form strings the iMessage extractor's
/// `service` column carries (`iMessage`, `SMS`, `MMS`, `RCS`, …) and the
/// `MessageServiceType` enum.
/// </summary>
public static class MessageServiceTypeConverter
{
    // Wire literals, kept in one place so a schema change updates a single seam.
    private const string IMessageWire = "iMessage";
    private const string SmsWire = "SMS";
    private const string MmsWire = "MMS";
    private const string RcsWire = "RCS";
    /// <summary>
    /// Written for Unknown and any enum value outside the four known services; Parse reads it back
    /// as Unknown only because it matches none of the literals above.
    /// </summary>
    private const string UnknownWire = "Unknown";

    /// <summary>
    /// Converts the iMessage extractor's wire-form <c>service</c> column
    /// value to a <see cref="MessageServiceType"/>. Empty input maps to
    /// <see cref="MessageServiceType.Unknown"/>. Unrecognised wire
    /// strings also map to Unknown so a future service type
    /// won't blow up the parse chain.
    /// </summary>
    public static MessageServiceType Parse(string? wireValue)
    {
        // Null and empty both short-circuit here, so the comparisons below never see a missing
        // value.
        if (string.IsNullOrEmpty(wireValue))
        {
            return MessageServiceType.Unknown;
        }

        // Matching ignores case, so "imessage" or "sms" parse the same as the canonical literals.
        if (string.Equals(wireValue, IMessageWire, StringComparison.OrdinalIgnoreCase))
        {
            return MessageServiceType.IMessage;
        }
        if (string.Equals(wireValue, SmsWire, StringComparison.OrdinalIgnoreCase))
        {
            return MessageServiceType.Sms;
        }
        if (string.Equals(wireValue, MmsWire, StringComparison.OrdinalIgnoreCase))
        {
            return MessageServiceType.Mms;
        }
        if (string.Equals(wireValue, RcsWire, StringComparison.OrdinalIgnoreCase))
        {
            return MessageServiceType.Rcs;
        }

        // Anything unrecognised, including values with surrounding whitespace, lands here rather
        // than throwing.
        return MessageServiceType.Unknown;
    }

    /// <summary>
    /// Converts a <see cref="MessageServiceType"/> back to its wire-form
    /// string. Useful for diagnostic logging + validator output where
    /// the on-disk vocabulary matters more than the typed enum.
    /// </summary>
    public static string ToWireString(MessageServiceType serviceType) => serviceType switch
    {
        MessageServiceType.IMessage => IMessageWire,
        MessageServiceType.Sms => SmsWire,
        MessageServiceType.Mms => MmsWire,
        MessageServiceType.Rcs => RcsWire,
        _ => UnknownWire,
    };

    /// <summary>
    /// True iff the service message type is iMessage (not a carrier SMS).
    /// </summary>
    public static bool IsIMessage(MessageServiceType serviceType)
        => serviceType == MessageServiceType.IMessage;
}
