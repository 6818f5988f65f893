/*
 * Builds the routes, trigger areas and actions that the layout view draws, using any dragged
 * waypoint, corner or radius in place of the stored value. Place collects routes first. It then
 * resolves each trigger area's shape through Shapes and Corner, and walks the actions to record
 * which resolved areas each one references. The area-to-action map built during that walk is then
 * attached to each area. Entries whose points do not resolve through LayoutPlacement.Point are
 * dropped, not drawn.
 */
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>Places routes, triggers and actions the same way the layout view draws them,
/// including any waypoint, corner or radius that has been dragged.</summary>
internal static class LayoutFeatures
{
    /// <summary>
    /// The row passed to layout.Entry to confirm that an area reference names an existing entry.
    /// </summary>
    private const int AreaRow = 9;

    public static (IReadOnlyList<PlannedRoute> Routes, IReadOnlyList<PlannedArea> Areas, IReadOnlyList<PlannedAction> Actions) Place(
        MissionLayout layout, IReadOnlyList<PlannedGroup> groups, PlacementOverrides overrides)
    {
        var routes = Routes(layout, groups, overrides);

        var shapes = Shapes(layout, overrides);
        var actions = new List<PlannedAction>();
        var tested = new Dictionary<short, List<short>>();
        // Each PlannedAction keeps i as its position in the action list.
        for (var i = 0; i < layout.Entries<MissionAction82>().Count; i++)
        {
            var entry = layout.Entries<MissionAction82>()[i];
            var referenced = new List<short>();
            foreach (var area in entry.Fields.AreaRefs)
            {
                // A -1, or a reference to a missing entry, ends the list, so later references are
                // ignored even when they are valid.
                if (area == -1 || layout.Entry(AreaRow, area) == null)
                    break;
                // An existing area whose shape could not be resolved is left out of the action's
                // references, but the scan continues past it.
                if (!shapes.ContainsKey(area))
                    continue;
                referenced.Add(area);
                if (!tested.TryGetValue(area, out var cells))
                    tested[area] = cells = new List<short>();
                // An action that lists the same area twice is recorded only once for that area.
                if (!cells.Contains(entry.Guid))
                    cells.Add(entry.Guid);
            }

            actions.Add(new PlannedAction(entry.Guid, i, entry.Fields.Type, referenced));
        }

        // Areas are sorted by their index in the trigger area list, and an area that no action
        // tests gets an empty list.
        var areas = shapes.Values
            .Select(shape => new PlannedArea(shape.Guid, shape.Position, shape.Preview, shape.Cells,
                (IReadOnlyList<short>?)tested.GetValueOrDefault(shape.Guid) ?? Array.Empty<short>()))
            .OrderBy(area => area.Position)
            .ToList();

        return (routes, areas, actions);
    }

    private static List<PlannedRoute> Routes(
        MissionLayout layout, IReadOnlyList<PlannedGroup> groups, PlacementOverrides overrides)
    {
        var firstUsers = new Dictionary<short, List<short>>();
        var thereafter = new Dictionary<short, List<short>>();
        foreach (var group in groups)
        {
            // Stage 0 is a group's first order. Routes used there go to firstUsers, and routes
            // used at any later stage go to thereafter.
            for (var stage = 0; stage < group.Orders.Count; stage++)
            {
                if (group.Orders[stage] == -1)
                    continue;
                var order = layout.Entry<MissionOrder22>(group.Orders[stage])?.Fields;
                if (order == null || order.RouteRef == -1)
                    continue;
                var users = stage == 0 ? firstUsers : thereafter;
                if (!users.TryGetValue(order.RouteRef, out var list))
                    users[order.RouteRef] = list = new List<short>();
                if (!list.Contains(group.Guid))
                    list.Add(group.Guid);
            }
        }

        var routes = new List<PlannedRoute>();
        var waypointRoutes = layout.Entries<WaypointGroup>();
        for (var r = 0; r < waypointRoutes.Count; r++)
        {
            var entry = waypointRoutes[r];
            // A dragged waypoint takes precedence over its stored position.
            var detached = overrides.DetachedWaypoint is { } dragged && dragged.Item1 == entry.Guid
                ? dragged
                : default;

            var positions = new List<Numerics.Vec3i>();
            var indices = new List<int>();
            var guids = new List<short>();
            var waypoints = entry.Fields.Waypoints;
            for (var w = 0; w < waypoints.Length; w++)
            {
                var stored = LayoutPlacement.Point(layout, waypoints[w], overrides);
                if (stored == null)
                    continue;
                // Item2 holds the indices of the dragged waypoints and Item3 their position. When
                // the drag belongs to another route, detached is default and Item2 is null, so the
                // stored point is used.
                positions.Add(detached.Item2?.Contains(w) == true ? detached.Item3 : stored.Value);
                // Indices keep the original waypoint numbers. If waypoint 1 of three does not
                // resolve, indices reads [0, 2].
                indices.Add(w);
                guids.Add(waypoints[w]);
            }

            // A route with no resolvable waypoint is not drawn.
            if (positions.Count == 0)
                continue;

            var users = firstUsers.GetValueOrDefault(entry.Guid) ?? new List<short>();
            var thereUsers = thereafter.GetValueOrDefault(entry.Guid) ?? new List<short>();
            // A group that uses the route both at its first stage and later is listed only among
            // the first users.
            routes.Add(new PlannedRoute(entry.Guid, r, positions, indices, guids,
                users, thereUsers.Except(users).ToList()));
        }

        return routes;
    }

    private static Dictionary<short, (short Guid, int Position, MissionTriggerArea Preview, IReadOnlyList<short> Cells)> Shapes(
        MissionLayout layout, PlacementOverrides overrides)
    {
        var result = new Dictionary<short, (short Guid, int Position, MissionTriggerArea Preview, IReadOnlyList<short> Cells)>();
        var areas = layout.Entries<TriggerArea12>();
        for (var a = 0; a < areas.Count; a++)
        {
            var entry = areas[a];
            var area = entry.Fields;
            // The corner comes from this area's own point unless that corner has been dragged.
            var from = Corner(layout, entry.Guid, 0, area.PointRef, overrides);
            if (from == null)
                continue;

            // A nonzero shape is a circle. SecondPointOrRadius then holds the radius, unless a
            // radius drag on this area overrides it.
            if (area.Shape != 0)
            {
                var radius = overrides.Radius is { } overridden && overridden.Item1 == entry.Guid
                    ? overridden.Item2 : TriggerAreaEditing.Radius(area.SecondPointOrRadius);
                // The circle uses its centre as both corners and lists only the centre point as
                // its cell.
                result[entry.Guid] = (entry.Guid, a, new MissionTriggerArea(MissionTriggerShape.Circle, from.Value, from.Value, radius, -1), new[] { area.PointRef });
                continue;
            }

            // A rectangle needs both corners, so if the second point does not resolve, the area is
            // left out.
            var to = Corner(layout, entry.Guid, 1, area.SecondPointOrRadius, overrides);
            if (to == null)
                continue;
            result[entry.Guid] = (entry.Guid, a, new MissionTriggerArea(MissionTriggerShape.Rectangle, from.Value, to.Value, 0, -1),
                new[] { area.PointRef, area.SecondPointOrRadius });
        }

        return result;
    }

    private static Numerics.Vec3i? Corner(MissionLayout layout, short area, int corner, short point, PlacementOverrides overrides)
    {
        var stored = LayoutPlacement.Point(layout, point, overrides);
        // A drag cannot replace a point that does not resolve; only an existing corner is swapped
        // for the dragged position.
        return stored == null
            ? null
            : overrides.DetachedCorner is { } detached && detached.Item1 == area && detached.Item2 == corner
                ? detached.Item3
                : stored.Value;
    }
}
