// Stands in for the engine's Vec3i (real work): a world position in whole units.
namespace Brirator.Engine.Numerics;

public readonly record struct Vec3i(int X, int Y, int Z)
{
    public static Vec3i Zero => default;
}
