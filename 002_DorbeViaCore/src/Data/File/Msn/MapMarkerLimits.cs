using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// How many marks the mission puts on the player's map, and the cap on them.
/// </summary>
public static class MapMarkerLimits
{
    /// <summary>
    /// The count the mission's map has marks of: the marks of the squad's route, the
    /// layout's object count, and one more.
    /// </summary>
    public static int Count(MissionLayout layout)
        => RouteMarkers(layout, SquadRoster.Squad(layout)) + ObjectLimits.Count(layout) + 1;

    /// <summary>
    /// Count is not clamped to this cap.
    /// </summary>
    public static int Cap => 140;

    /// <summary>
    /// Where the squad's route puts its marks: the waypoints of the route named by the
    /// squad's first order, less one, and at most nine. Returns zero when the squad is not
    /// built or has no route.
    /// </summary>
    private static int RouteMarkers(MissionLayout layout, short squad)
    {
        // Any missing link (the squad's group, a first order or its route) gives zero marks, and
        // only the first order is consulted.
        if (layout.Entry<MissionGroup164>(squad)?.Fields is not { } group
            || group.OrderRefs.Length == 0
            || layout.Entry<MissionOrder22>(group.OrderRefs[0])?.Fields is not { } order
            || layout.Entry<WaypointGroup>(order.RouteRef)?.Fields is not { } route)
            return 0;

        // For example, 5 waypoints give 4 marks, 15 give 9, and an empty route gives -1, raised to
        // 0.
        return Math.Clamp(route.Waypoints.Length - 1, 0, 9);
    }
}
