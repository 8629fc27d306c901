/*
 * Immutable records hold the decoded fields of each Digital Touch variant, one record per variant
 * deriving from DigitalTouchPayload, with sequence data such as delays, points and strokes kept as
 * raw bytes.
 */
using System;
using System.Collections.Generic;

namespace WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;

public sealed record TapPayload(ReadOnlyMemory<byte> Delays, ReadOnlyMemory<byte> Location, ReadOnlyMemory<byte> Color) : DigitalTouchPayload;
/// <summary>
/// Record equality compares the byte memory and the Colors list by reference, not content, so
/// payloads with identical bytes in separate buffers are unequal.
/// </summary>
public sealed record SketchPayload(Int64 StrokesCount, ReadOnlyMemory<byte> Strokes, IReadOnlyList<RgbaColor> Colors) : DigitalTouchPayload;
public sealed record HeartbeatPayload(Single Bpm, UInt64 DurationMs, Single HeartBrokenAt) : DigitalTouchPayload;
public sealed record FireballPayload(Single Duration, Single StartX, Single StartY, ReadOnlyMemory<byte> Delays, ReadOnlyMemory<byte> Points) : DigitalTouchPayload;
public sealed record KissPayload(ReadOnlyMemory<byte> Delays, ReadOnlyMemory<byte> Points, ReadOnlyMemory<byte> Rotations) : DigitalTouchPayload;
/// <summary>
/// Not a payload itself; each channel is one byte, 0 to 255.
/// </summary>
public sealed record RgbaColor(Byte R, Byte G, Byte B, Byte A);
