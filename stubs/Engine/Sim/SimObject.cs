// Stands in for the engine's simulated object: real work, where a unit stands, faces and how big it is.
using Brirator.Engine.Numerics;
using Brirator.Engine.World;

namespace Brirator.Engine.Sim;

/// <summary>A unit in the world: position (world units), heading (binary angle), side and size.</summary>
public abstract class SimObject(MissionSide side, int shapeRadius)
{
    public Vec3i Position { get; set; }
    public int Heading { get; set; }
    public MissionSide Side { get; set; } = side;
    public int ShapeRadius { get; } = shapeRadius;

    /// <summary>The radius a pick hits it within.</summary>
    public float HitRadius => ShapeRadius;

    /// <summary>Which of its model's cells show (a bit each); the stand-in's models have none.</summary>
    public int CellFrames { get; }

    public void Face(int heading) => Heading = heading & 0xffff;
}
