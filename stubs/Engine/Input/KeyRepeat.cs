// Stands in for the engine's key repeat (real work): a held key repeats after the typematic delay, then once an interval.
using Silk.NET.Input;

namespace Brirator.Engine.Input;

public sealed class KeyRepeat((double Delay, double Interval) typematic)
{
    private static readonly Key[] Keys = Enum.GetValues<Key>().Where(key => key is > Key.Unknown and < Key.ShiftLeft).ToArray();
    private Key _key = Key.Unknown;
    private double _held, _next;

    /// <summary>The key that repeats this frame, or <see cref="Key.Unknown"/>.</summary>
    public Key Repeated { get; private set; } = Key.Unknown;

    /// <summary>X's default delay and rate: 660 ms, then 25 a second.</summary>
    public static (double Delay, double Interval) SystemTypematic() => (0.66, 1 / 25.0);

    public void Advance(Func<Key, bool> isKeyPressed, double deltaSeconds)
    {
        Repeated = Key.Unknown;
        if (_key == Key.Unknown || !isKeyPressed(_key))
        {
            _key = Keys.FirstOrDefault(isKeyPressed, Key.Unknown);
            _held = 0;
            _next = typematic.Delay;
            return;
        }
        _held += deltaSeconds;
        if (_held < _next) return;
        Repeated = _key;
        _next += typematic.Interval;
    }
}
