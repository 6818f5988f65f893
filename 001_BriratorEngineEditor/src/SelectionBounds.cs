using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using Brirator.Engine.Terrain;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// What a selection covers in the scene, for framing the view on it.
/// </summary>
internal static class SelectionBounds
{
    /// <summary>
    /// What a selection covers, in map units: a sphere around the middle of it and a radius,
    /// or null when it covers nothing in the scene.
    /// </summary>
    public static (Vector3 Center, float Radius)? Of(EditorMission mission, EditorSelection selection)
    {
        var spheres = new List<(Vector3 Center, float Radius)>();
        switch (selection)
        {
            case ObjectSelection { } object_ when mission.Index.ObjectOf(object_) is { } placed:
                AddObject(spheres, mission, placed);
                break;

            case GroupSelection { Guid: var guid }:
            {
                var group = mission.Index.Group(guid);
                // A group marked off-scene frames nothing, so the result is null unless another
                // sphere is added.
                if (group is { OffScene: false })
                {
                    foreach (var member in mission.Index.MembersOf(guid))
                    {
                        AddObject(spheres, mission, member);
                    }

                    // The setup point is added even when the group has no members, so an empty
                    // group still frames.
                    spheres.Add((OnGround(mission, group.Setup.Point), PointRadius));
                }

                break;
            }

            case AreaSelection { Guid: var guid }
                when mission.Index.Area(guid) is { } area:
                AddArea(spheres, mission, area.Area);
                break;

            case ActionSelection { Guid: var guid }
                when mission.Index.Action(guid) is { } action:
                foreach (var areaGuid in action.Areas)
                {
                    if (mission.Index.Area(areaGuid) is { } referenced)
                    {
                        AddArea(spheres, mission, referenced.Area);
                    }
                }

                break;

            case RouteSelection { Guid: var guid, Waypoint: var waypoint }
                when mission.Index.Route(guid) is { } route:
                // A picked-out waypoint is framed alone; otherwise the whole route is.
                if (waypoint >= 0 && waypoint < route.Points.Count)
                {
                    spheres.Add((OnGround(mission, route.Points[waypoint]), PointRadius));
                }
                else
                {
                    // A route with no points adds nothing and frames as null.
                    spheres.AddRange(route.Points.Select(point =>
                        (OnGround(mission, point), PointRadius)));
                }

                break;

            case ObjectiveSelection { Record: var record }
                when mission.Index.Layout.Objectives.FirstOrDefault(
                    objective => objective.Index == record) is { } objective:
                // The sphere grows to take in every object the objective names.
                foreach (var placed in mission.Index.SubjectObjects(objective.Fields))
                {
                    AddObject(spheres, mission, placed);
                }

                break;
        }

        return Enclosing(spheres);
    }

    /// <summary>
    /// The radius framed around a single point: a waypoint, a group's setup point, or an
    /// object smaller than that.
    /// </summary>
    private const float PointRadius = 3000f;

    /// <summary>
    /// Map units per render unit.
    /// </summary>
    private const float RenderScale = 166.66667f;

    /// <summary>
    /// A sphere around an object: its pickable's bounds, or failing that its position with its
    /// hit radius, at least a point's.
    /// </summary>
    private static void AddObject(
        List<(Vector3 Center, float Radius)> into, EditorMission mission, SceneObject placed)
    {
        // An object left out of the scene marks no place.
        if (!mission.Index.InScene(placed))
        {
            return;
        }

        if (mission.Picker.PickableOf(placed) is { } pickable)
        {
            var center = pickable.CenterRender; // render space is Y up; the map is Z up
            // Render (x, y, z) maps to (x, -z, y) times the scale. For example, render (1, 2, 3)
            // becomes map (166.7, -500, 333.3).
            into.Add((new Vector3(center.X, -center.Z, center.Y) * RenderScale,
                pickable.RadiusRender * RenderScale));
            return;
        }

        // Without a pickable, the radius is at least PointRadius. For example, a hit radius of 800
        // frames as 3000.
        into.Add((new Vector3(placed.Object.Position.X, placed.Object.Position.Y, placed.Object.Position.Z),
            MathF.Max(placed.Object.HitRadius, PointRadius)));
    }

    /// <summary>
    /// A sphere around a trigger area's mark: its one point and radius, or the middle of its two
    /// corners and half the span between them.
    /// </summary>
    private static void AddArea(
        List<(Vector3 Center, float Radius)> into, EditorMission mission, MissionTriggerArea area)
    {
        if (area.Shape == MissionTriggerShape.Point)
        {
            // A point area uses its own radius, not PointRadius.
            into.Add((OnGround(mission, area.A), area.Radius));
        }
        else
        {
            // Integer division truncates, and Z is left at 0 because OnGround supplies the height.
            // For example, corners (0,0) and (6000,8000) give the midpoint (3000,4000) and a
            // radius of 5000.
            var midpoint = new Vec3i(
                (area.A.X + area.B.X) / 2, (area.A.Y + area.B.Y) / 2, 0);
            var radius = new Vector2(area.B.X - area.A.X, area.B.Y - area.A.Y).Length() / 2;
            into.Add((OnGround(mission, midpoint), radius));
        }
    }

    /// <summary>
    /// A point on the ground beneath a mission point, in map units.
    /// </summary>
    private static Vector3 OnGround(EditorMission mission, Vec3i point) => new(
        point.X, point.Y, mission.Scene.World.Terrain.HeightAtWorld(point.X, point.Y));

    /// <summary>
    /// A sphere around what spheres cover: centered at the middle of their extreme corners,
    /// wide enough to take every one of them in. Null when there are none.
    /// </summary>
    private static (Vector3 Center, float Radius)? Enclosing(
        List<(Vector3 Center, float Radius)> spheres)
    {
        if (spheres.Count == 0)
        {
            return null;
        }

        var corner = new Vector3(float.MaxValue);
        var far = new Vector3(float.MinValue);
        foreach (var (center, radius) in spheres)
        {
            corner = Vector3.Min(corner, center - new Vector3(radius));
            far = Vector3.Max(far, center + new Vector3(radius));
        }

        // The center is the middle of the box bounding every sphere. The reach is the farthest
        // sphere edge from that center, so every sphere lies inside. For example, radius-1 spheres
        // at x=0 and x=10 give center x=5 and reach 6.
        var middle = (corner + far) / 2;
        var reach = spheres.Max(sphere => Vector3.Distance(middle, sphere.Center) + sphere.Radius);
        return (middle, reach);
    }
}
