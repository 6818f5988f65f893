using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>Where a mission object is stood, simulated or not.</summary>
internal static class GroundStanding
{
    /// <summary>
    /// The position a record at (<paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>)
    /// lands at: a flyer at its altitude, or 5000 units when the record wrote none; a mech at its
    /// spawn height over the ground; anything else on the ground.
    /// </summary>
    public static Vec3i Standing(HeightGrid terrain, SceneObject sceneObject, int x, int y, int z)
        => sceneObject.Object switch
        {
            FlyerObject => new Vec3i(x, y, z == 0 ? 5000 : z),
            MechObject mech => new Vec3i(x, y,
                MissionScene.MechSpawnHeight(terrain, mech, new Vec3i(x, y, 0))),
            _ => new Vec3i(x, y, terrain.HeightAtWorld(x, y)),
        };

    /// <summary>
    /// The position an object is left at once its record has settled: a ground mech on the terrain
    /// plus its ride height, an airborne flyer at <see cref="Flown"/>, anything else at
    /// <paramref name="spawn"/>.
    /// </summary>
    public static Vec3i Settled(HeightGrid terrain, SimObject simObject, Vec3i spawn, bool asleep = false)
    {
        // Mechs are tested first, so a mech is never handled by the flyer branch.
        if (simObject is MechObject mech)
        {
            // Only a mech whose type is known and is not a flyer is put on the terrain plus its
            // ride height.
            if (mech.Type is { IsFlyer: false } type)
                return new Vec3i(spawn.X, spawn.Y, terrain.HeightAtWorld(spawn.X, spawn.Y) + type.RideHeight);
            // A mech with no type, or a flying one, keeps its spawn.
            return spawn;
        }
        // A flyer left asleep keeps its spawn.
        if (simObject is FlyerObject && !asleep)
            return new Vec3i(spawn.X, spawn.Y, Flown(terrain, spawn));
        // Any other object, and an asleep flyer, keeps its spawn.
        return spawn;
    }

    /// <summary>
    /// The altitude an airborne flyer parks at over <paramref name="spawn"/>: the higher of its record
    /// height and 500 units above the ground under it.
    /// </summary>
    public static int Flown(HeightGrid terrain, Vec3i spawn)
        => Math.Max(spawn.Z, terrain.HeightAtWorld(spawn.X, spawn.Y) + 500);
}
