// Stands in for the engine's ground discs and ground shapes (plain stand-in): circles and footprints laid on the
// ground, kept for the renderer, which draws the shapes' meshes as items and the discs not at all.
using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Terrain;

namespace Brirator.Engine.Render;

/// <summary>A disc on the ground: its centre as render X and Z, radius in render units, and colour.</summary>
public sealed record GroundDisc(Vector2 Centre, float Radius, Vector4 Color);

public sealed class GroundDiscs
{
    public List<GroundDisc> Items { get; } = [];
}

public sealed record GroundShapeDraw(SceneItem Item, Vec3i Position, float HitRadius);

public sealed class GroundShapeLayer(SceneItem ground, HeightGrid terrain)
{
    public SceneItem Ground { get; } = ground;
    public HeightGrid Terrain { get; } = terrain;
    public List<GroundShapeDraw> Shapes { get; } = [];
    public bool ShapesFollowWalk { get; set; }
}
