using System.Numerics;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;

namespace Brirator.Engine.Editor;

/// <summary>
/// Finds where a ray first meets the terrain, by marching along it and narrowing the crossing down
/// by bisection.
/// </summary>
internal static class GroundPick
{
    /// <summary>A ray is sampled twice per heightmap cell.</summary>
    private const int StepsPerCell = 2;

    /// <summary>The number of times a crossing is narrowed, by bisecting the two steps it lay
    /// between, once <see cref="Cast"/> has found that it does.</summary>
    private const int BisectionSteps = 16;

    /// <summary>
    /// The first point along (<paramref name="originRender"/>, <paramref name="directionRender"/>)
    /// that sits at or below the terrain, in the engine's own units -- first coordinate east, second
    /// north, third altitude -- with the altitude taken from the terrain there. Null when the ray
    /// starts below ground, or when it runs out first.
    /// </summary>
    /// <remarks>A ridge thinner than one step can be stepped over.</remarks>
    public static Vec3i? Cast(Vector3 originRender, Vector3 directionRender, HeightGrid terrain,
        float maxDistanceRender)
    {
        // Converts the cell size to render units, then halves it. For example, a cell of 1000 is 6
        // render units, giving a step of 3.
        float step = terrain.CellSize / 166.66667f / StepsPerCell;
        float low = 0f;
        // A ray starting at or under the ground has no crossing to narrow, so it returns null.
        if (Below(originRender, terrain))
            return null;
        // Starts one step out because the origin has already been tested.
        for (float high = step; high <= maxDistanceRender; high += step)
        {
            if (!Below(originRender + directionRender * high, terrain))
            {
                low = high;
                continue;
            }

            // The crossing lies between the last step above ground and this one.
            float far = high, near = low;
            // Each pass halves the bracket, so 16 passes shrink it 65536 times.
            for (int s = 0; s < BisectionSteps; s++)
            {
                float mid = (near + far) * 0.5f;
                if (Below(originRender + directionRender * mid, terrain))
                    far = mid;
                else
                    near = mid;
            }

            // Uses far, the end known to be at or below ground. Its altitude is then replaced by
            // the terrain height there.
            Vec3i found = ToWorld(originRender + directionRender * far);
            return new Vec3i(found.X, found.Y, terrain.HeightAtWorld(found.X, found.Y));
        }
        return null;
    }

    private static bool Below(Vector3 pointRender, HeightGrid terrain)
    {
        Vec3i world = ToWorld(pointRender);
        // Touching the terrain counts as below. Coordinates are truncated toward zero by ToWorld.
        return world.Z <= terrain.HeightAtWorld(world.X, world.Y);
    }

    /// <summary>The inverse of the drawing transform -- map east goes to render X, map north to render
    /// -Z, altitude to render Y -- in the engine's own units, 166.67 per render unit.</summary>
    private static Vec3i ToWorld(Vector3 render)
        => new((int)(render.X * 166.66667f), (int)(-render.Z * 166.66667f),
            (int)(render.Y * 166.66667f));
}
