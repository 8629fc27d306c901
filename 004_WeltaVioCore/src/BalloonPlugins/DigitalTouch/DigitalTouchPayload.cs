using System;

namespace WeltaVio.Core.BalloonPlugins.DigitalTouch;

/// <summary>
/// Base of the decoded digital touch variants.
/// </summary>
public abstract record DigitalTouchPayload;

/// <summary>
/// A kind that is not modeled: exposed with the raw kind value and byte-exact
/// blob instead of dropped.
/// </summary>
public sealed record UnknownPayload(int RawKindValue, ReadOnlyMemory<byte> RawTouchPayload) : DigitalTouchPayload;
