// Stands in for the engine's trigger area shapes (real: the shape word a trigger area record holds).
namespace Brirator.Engine.World;

/// <summary>A trigger area's shape: 0 a box between two corners; any other a circle about one point.</summary>
public static class MissionTriggerShape
{
    public const int Rectangle = 0;
    public const int Circle = 1;
    public const int Sphere = Circle;
    public const int Point = Circle;
}
