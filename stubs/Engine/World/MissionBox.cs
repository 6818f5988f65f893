// Stands in for the engine's mission box (real: the play area computed from the mission's points).
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>The play area: the bounds, inclusive, of every point a mission holds.</summary>
public sealed record MissionBox
{
    public bool IsEmpty { get; private init; }
    public int MinX { get; private init; }
    public int MinY { get; private init; }
    public int MaxX { get; private init; }
    public int MaxY { get; private init; }
    public int Width => MaxX - MinX;
    public int Height => MaxY - MinY;

    public static MissionBox Of(List<Vec3i> points) => points.Count == 0
        ? new MissionBox { IsEmpty = true }
        : new MissionBox
        {
            MinX = points.Min(p => p.X),
            MinY = points.Min(p => p.Y),
            MaxX = points.Max(p => p.X),
            MaxY = points.Max(p => p.Y),
        };
}
