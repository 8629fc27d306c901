/*
 * Int codes for a message's service, with Unknown as 0.
 */
namespace WeltaVio.Core.Enums;

public enum MessageServiceType : int
{
    Unknown = 0,
    IMessage = 1,
    Sms = 2,
    Mms = 3,
    Rcs = 4
}
