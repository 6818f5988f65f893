// Stands in for the engine's SimRandom (real work): the simulation's linear congruential generator.
namespace Brirator.Engine.Numerics;

public sealed class SimRandom(uint seed)
{
    uint _state = seed;

    /// <summary>The seed it started from, for a generator that draws the same numbers again.</summary>
    public uint Seed { get; } = seed;

    public SimRandom() : this((uint)Environment.TickCount) { }

    /// <summary>The generator from the lowest seed, so every load draws the same numbers.</summary>
    public static SimRandom Lowest() => new(0);

    /// <summary>A number from 0 to <paramref name="bound"/> - 1.</summary>
    public int Next(int bound)
    {
        _state = _state * 1103515245 + 12345;
        return bound <= 0 ? 0 : (int)((_state >> 16) % (uint)bound);
    }
}
