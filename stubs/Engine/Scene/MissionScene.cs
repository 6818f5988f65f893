// Stands in for the engine's mission scene. Real work: the world and its terrain, the objects built from
// their placements with the install's type tables, where they spawn and stand, and their transforms. The
// models it draws them with are a plain stand-in (see SceneModels).
using System.Numerics;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;

namespace Brirator.Engine.Scene;

public sealed class MissionScene
{
    /// <summary>How high a flyer placed at height 0 flies.</summary>
    private const int FlyerHeight = 5000;

    /// <summary>How high over the ground the mission's camera starts.</summary>
    private const int CameraHeight = 3000;

    private readonly MechType?[] _mechs;
    private readonly MechType?[] _flyers;
    private readonly BaseTypeTable _bases;

    private MissionScene(GameContent content, SimWorld world, SceneCamera camera, SceneModels models)
    {
        _mechs = MechType.LoadMechs(content);
        _flyers = MechType.LoadFlyers(content);
        _bases = BaseTypeTable.Load(content);
        World = world;
        Camera = camera;
        Models = models;
    }

    /// <summary>The world of a loaded mission: its zone's terrain, its camera over the mission's first point
    /// (the middle of the zone without one) facing its first heading.</summary>
    public static MissionScene LoadWorld(GameContent content, LoadedMission mission, string dataDirectory)
    {
        var terrain = TerrainZoneLoader.FromZone(mission.Zone, TerrainMaterialTable.Load(content), SimRandom.Lowest(), 0,
            TerrainDetail.LevelFrom(dataDirectory));
        var script = mission.Script;
        var (x, y) = script.Coordinates is [var first, ..] ? (first.X, first.Y) : ((int)terrain.WorldWidth / 2, (int)terrain.WorldHeight / 2);
        var heading = script.Headings is [var facing, ..] ? MissionPlacementRules.HeadingFromDegrees(facing.Degrees) ?? 0 : 0;
        var camera = new SceneCamera(new Vec3i(x, y, terrain.HeightAtWorld(x, y) + CameraHeight), heading);
        return new MissionScene(content, new SimWorld(terrain), camera, new SceneModels(terrain));
    }

    public SimWorld World { get; }

    /// <summary>Where the mission's camera starts: over the player's squad, facing as it does.</summary>
    public SceneCamera Camera { get; }

    public SceneModels Models { get; }

    /// <summary>The object a placement builds, or null where the install has no such type.</summary>
    public SceneObject? CreateObject(MissionPlacement placement)
    {
        SimObject? built = placement.Kind switch
        {
            MissionUnitKind.Herc => TypeOf(_mechs, placement.TypeIndex) is { } mech ? new MechObject(mech, placement.Side) : null,
            MissionUnitKind.Flyer => TypeOf(_flyers, placement.TypeIndex) is { } flyer ? new FlyerObject(flyer, placement.Side) : null,
            _ => _bases[placement.TypeIndex] is { } type ? new BaseObject(type, placement.Side, placement.StartingCondition <= 0) : null,
        };
        if (built is null) return null;
        built.Position = placement.Position;
        built.Face(placement.Heading);
        return new SceneObject(built, Models.Of(placement.Kind, placement.TypeIndex, built.ShapeRadius), placement);
    }

    /// <summary>The model of a base type's hulk, or null where the install has no such type.</summary>
    public SceneModel? Hulk(int hulkType) => _bases[hulkType] is { } type ? Models.Of(MissionUnitKind.Base, hulkType, type.ShapeRadius) : null;

    /// <summary>Stands every object at its spawn position, facing its placement's heading.</summary>
    public void Settle(IReadOnlyList<SceneObject> objects, IReadOnlyList<MissionBasePad> basePads)
    {
        foreach (var placed in objects)
        {
            placed.Object.Position = SpawnPosition(World.Terrain, placed.Object, placed.Placement);
            placed.Object.Face(placed.Placement.Heading);
        }
    }

    /// <summary>Puts the world on another terrain and stands every object built so far on it again.</summary>
    public void ReplaceTerrain(HeightGrid terrain, IReadOnlyList<SceneObject> objects, IReadOnlyList<MissionBasePad> basePads, List<SceneObject> epoch)
    {
        World.Terrain = terrain;
        Settle(epoch, basePads);
        Models.Resurface(terrain);
    }

    /// <summary>Another theater and time of day: the stand-in draws no theater's textures, so nothing changes.</summary>
    public void ChangeTheater(int theater, int variant, List<SceneObject> objects) { }

    /// <summary>How high a Herc stands over the ground at a point: its ride height over it, or, for one
    /// that flies, no lower than that.</summary>
    public static int MechSpawnHeight(HeightGrid terrain, MechObject mech, Vec3i at)
    {
        var ground = terrain.HeightAtWorld(at.X, at.Y) + mech.Type.RideHeight;
        return mech.Type.IsFlyer ? Math.Max(at.Z, ground) : ground;
    }

    /// <summary>Where an object spawns for its placement: a Herc at its height over the ground, a flyer at its
    /// placed height (5000 for 0), anything else on the ground.</summary>
    public static Vec3i SpawnPosition(HeightGrid terrain, SimObject @object, MissionPlacement placement)
    {
        var (x, y, z) = placement.Position;
        return @object switch
        {
            MechObject mech => new Vec3i(x, y, MechSpawnHeight(terrain, mech, placement.Position)),
            FlyerObject => new Vec3i(x, y, z == 0 ? FlyerHeight : z),
            _ => new Vec3i(x, y, terrain.HeightAtWorld(x, y)),
        };
    }

    /// <summary>An object's model-to-render transform: turned by its heading about the up axis, then moved to
    /// where it stands.</summary>
    public static Matrix4x4 TransformOf(SceneObject sceneObject) =>
        Matrix4x4.CreateRotationY(BinaryAngle.ToRadians(sceneObject.Object.Heading))
        * Matrix4x4.CreateTranslation(WorldScale.ToRender(sceneObject.Object.Position));

    private static MechType? TypeOf(MechType?[] types, int type) => type >= 0 && type < types.Length ? types[type] : null;
}

/// <summary>A camera's place in the world and its heading (binary angle).</summary>
public sealed record SceneCamera(Vec3i Position, int Heading);
