/*
 * Digital Touch message kinds with fixed numeric codes; Unknown is zero, the enum's default value.
 */
namespace WeltaVio.Core.BalloonPlugins.DigitalTouch;

public enum DigitalTouchKind
{
    Unknown = 0,
    Tap = 1,
    Heartbeat = 3,
    Sketch = 4,
    Kiss = 7,
    Fireball = 8
}
