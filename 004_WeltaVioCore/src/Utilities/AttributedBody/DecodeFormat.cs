/*
 * Attributed-body formats; NotTypedstream equals Unknown, which is 0 and the default value.
 */
namespace WeltaVio.Core.Utilities.AttributedBody;

public enum DecodeFormat
{
    Unknown,
    Typedstream,
    Bplist,
    NotTypedstream = Unknown
}
