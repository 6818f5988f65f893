// Stands in for the engine's rule of where a group starts (real: see MissionPlacementRules.GroupSetup).
namespace Brirator.Engine.World;

/// <summary>Where a group's point comes from: its own position, the first waypoint of its first order's
/// route, or neither (the map's corner).</summary>
public enum MissionGroupPointSource
{
    None,
    OwnPosition,
    RouteStart,
    FirstWaypoint = RouteStart,
}
