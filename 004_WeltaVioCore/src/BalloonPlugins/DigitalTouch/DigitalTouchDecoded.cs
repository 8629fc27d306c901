using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;

namespace WeltaVio.Core.BalloonPlugins.DigitalTouch;

/// <summary>
/// The decoded envelope of one received digital touch payload:
/// kind 1 = TapPayload, 3 = HeartbeatPayload, 4 = SketchPayload,
/// 7 = KissPayload, 8 = FireballPayload. Any other kind stays Unknown with its
/// raw blob so a consumer never loses the fact a message was received.
/// </summary>
public sealed record DigitalTouchDecoded(DigitalTouchKind Kind, string Id, DigitalTouchPayload Payload);
