/*
 * Protocol Buffers wire types, stored in a byte, using the standard wire-format numbers.
 */
namespace WeltaVio.Core.BalloonPlugins.Protobuf;

public enum WireType : byte
{
    Varint = 0,
    Fixed64 = 1,
    LengthDelimited = 2,
    Fixed32 = 5,
}
