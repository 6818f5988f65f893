using System.Collections.Generic;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>A planned fixture route: its ordered map-space waypoints, the
/// byte offsets of those waypoints in the ROUT record, and any PONT points
/// that share a waypoint. <see cref="WalkedBy"/> and <see cref="NamedBy"/>
/// are actions that walk the route or read it for a number; a route with
/// neither is unreferenced.</summary>
internal sealed record PlannedRoute(
    short Guid,
    int Position,
    IReadOnlyList<Vec3i> Points,
    IReadOnlyList<int> Entries,
    IReadOnlyList<short> PointGuids,
    IReadOnlyList<short> WalkedBy,
    IReadOnlyList<short> NamedBy)
{
    /// <summary>The route's number within its record.</summary>
    public int Number => MissionText.Number(Position);

    /// <summary>Whether the route ends where it begins - a loop.</summary>
    public bool Closed => Points.Count > 1 && Points[^1] == Points[0];

    /// <summary>Whether any action walks this route.</summary>
    public bool Walked => WalkedBy.Count > 0;
}

/// <summary>A planned trigger area: its map-space sphere, radius in fixed
/// point, the byte offset of its guid, and any PONT points sharing one of
/// its points. <see cref="TestedBy"/> is the actions watching it.</summary>
internal sealed record PlannedArea(
    short Guid,
    int Position,
    MissionTriggerArea Area,
    IReadOnlyList<short> PointGuids,
    IReadOnlyList<short> TestedBy)
{
    /// <summary>The area's number within its record.</summary>
    public int Number => MissionText.Number(Position);
}

/// <summary>A planned action hook: its type, the byte offset of its guid,
/// and the areas its trigger tests.</summary>
internal sealed record PlannedAction(
    short Guid,
    int Position,
    short Type,
    IReadOnlyList<short> Areas)
{
    /// <summary>The action's number within its record.</summary>
    public int Number => MissionText.Number(Position);
}
