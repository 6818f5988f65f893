// Stands in for the engine's world-to-render scale (real work): render space is Y up, X east, -Z north,
// 166.67 world units to a render unit.
using System.Numerics;
using Brirator.Engine.Numerics;

namespace Brirator.Engine.Render;

public static class WorldScale
{
    public const float UnitsPerRender = 166.66667f;

    public static Vector3 ToRender(Vec3i value) => new Vector3(value.X, value.Z, -value.Y) / UnitsPerRender;

    public static float DistanceToRender(int distanceWorld) => distanceWorld / UnitsPerRender;
}
