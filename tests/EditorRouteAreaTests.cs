/*
 * Tests route and trigger-area placement and editing in the editor. Placing builds routes from
 * clicks, AreaPlacing drags out boxes and circles, and Routes and Areas edit or delete them
 * through the same Request and RunRequest steps used elsewhere. PlaceRoute and PlaceArea run a
 * whole placement and return the guid of the new selection, so later steps can look the shape up
 * in mission.Index. A static constructor gives ImGui an 800 by 600 display before any test runs.
 * The tests also pin the rules that stop an edit: a route keeps one waypoint, a loop needs two, a
 * referenced route or area isn't deleted, and only one placement runs at a time.
 */
using System.Numerics;
using Brirator.Engine.Editor;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using ImGuiNET;

namespace Tests;

public class EditorRouteAreaTests
{
    /// <summary>
    /// Middle is the centre of the 800 by 600 display, where Over projects the spot it looks at;
    /// Corner is a screen point away from it.
    /// </summary>
    private static readonly Vector2 Middle = new(400, 300), Corner = new(0, 0);

    /// <summary>
    /// The runtime runs this once, before the class's first test, so every test sees the same ImGui
    /// context and display size.
    /// </summary>
    static EditorRouteAreaTests()
    {
        // Placing projects the route's start to the screen through ImGui's display size.
        ImGui.CreateContext();
        ImGui.GetIO().DisplaySize = new Vector2(800, 600);
    }

    /// <summary>A camera high over a spot and looking straight down, so the spot is the middle of the view.</summary>
    private static Camera Over(EditorMission mission, int x, int y) => new()
    {
        Position = new Vec3i(x, y, mission.Scene.World.Terrain.HeightAtWorld(x, y) + 20000),
        Pitch = -MathF.PI / 2,
    };

    /// <summary>A route placed with the Toolbox through these points, Enter finishing it; its guid.</summary>
    private static short PlaceRoute(EditorMission mission, params (int X, int Y)[] points)
    {
        mission.Placing.BeginNew();
        // Every click is made at Corner with a default camera, away from any start's screen spot,
        // so each click adds its point instead of closing the route.
        foreach (var (x, y) in points) mission.Placing.Click(new Camera(), Corner, new Vec3i(x, y, 0));
        mission.Placing.RequestFinish();
        mission.Placing.RunRequest();
        // Finishing selects the new route, so the selection's guid identifies it.
        return ((RouteSelection)mission.Selection.Current!).Guid;
    }

    private static short PlaceArea(EditorMission mission, bool circle, Vec3i press, Vec3i release)
    {
        if (circle) mission.AreaPlacing.BeginCircle();
        else mission.AreaPlacing.BeginBox();
        // Press and Release give the drag's two ground points; RunRequest then adds the area and
        // selects it.
        mission.AreaPlacing.Press(press);
        mission.AreaPlacing.Release(release);
        mission.AreaPlacing.RunRequest();
        return ((AreaSelection)mission.Selection.Current!).Guid;
    }

    [Fact]
    public void A_route_is_placed_by_clicks_and_closed_by_a_click_on_its_start()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var camera = Over(mission, 4000, 4000);
        mission.Placing.BeginNew();
        // The camera looks straight down at (4000, 4000), so that first waypoint projects to
        // Middle.
        mission.Placing.Click(camera, Middle, new Vec3i(4000, 4000, 0));
        mission.Placing.Click(camera, Middle, new Vec3i(6000, 4000, 0));
        // The second click is also at Middle, on the start's screen spot; with only one waypoint
        // down it adds nothing, so Placed stays 1.
        Assert.Equal(1, mission.Placing.Placed);
        // The same ground point clicked at Corner is away from the start, so (6000, 4000) is
        // added.
        mission.Placing.Click(camera, Corner, new Vec3i(6000, 4000, 0));
        // A click on the start closes the loop even with no ground point under it, and the start
        // is appended again as the closing point.
        mission.Placing.Click(camera, Middle, null);
        mission.Placing.RunRequest();
        var route = mission.Index.Route(((RouteSelection)mission.Selection.Current!).Guid)!;
        Assert.Equal([new(4000, 4000), new(6000, 4000), new(4000, 4000)], route.Points.Select(point => (point.X, point.Y)));
        // Closing the loop ends placing, so no Finish is needed.
        Assert.False(mission.Placing.Active);
    }

    [Fact]
    public void Added_waypoints_go_before_a_loops_closing_point()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var route = PlaceRoute(mission, (4000, 4000), (6000, 4000));
        mission.Routes.RequestClosed(route, true);
        mission.Routes.RunRequest();
        mission.Placing.BeginAppend(route);
        // With the loop closed, the appended (6000, 6000) goes in before the closing (4000, 4000).
        mission.Placing.Click(new Camera(), Corner, new Vec3i(6000, 6000, 0));
        mission.Placing.RequestFinish();
        mission.Placing.RunRequest();
        Assert.Equal([new(4000, 4000), new(6000, 4000), new(6000, 6000), new(4000, 4000)],
            mission.Index.Route(route)!.Points.Select(point => (point.X, point.Y)));
    }

    [Fact]
    public void A_waypoint_is_inserted_midway_and_removed_but_the_last_one_stays()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var route = PlaceRoute(mission, (4000, 4000), (6000, 4000));
        // Legs are numbered from their first waypoint; waypoint 1 is the last, so it has no leg to
        // split.
        Assert.Equal("There is no leg after the last waypoint: Add waypoints adds there.", mission.Routes.WhyNoInsert(route, 1));
        // Splitting leg 0, from (4000, 4000) to (6000, 4000), adds its midpoint (5000, 4000) as
        // waypoint 1 and selects it.
        mission.Routes.RequestInsert(route, 0);
        mission.Routes.RunRequest();
        Assert.Equal((5000, 4000), (mission.Index.Route(route)!.Points[1].X, mission.Index.Route(route)!.Points[1].Y));
        Assert.Equal(new RouteSelection(route, 1), mission.Selection.Current);
        for (var i = 0; i < 3; i++)
        {
            // Points run 4000, 5000, 6000; two removes at index 0 leave only 6000, and the third
            // is refused.
            mission.Routes.RequestRemove(route, 0);
            mission.Routes.RunRequest();
        }
        Assert.Equal("A route keeps at least one waypoint; Delete removes the route.", mission.Routes.Failure);
        Assert.Equal(6000, mission.Index.Route(route)!.Points.Single().X);
    }

    [Fact]
    public void A_loop_is_opened_and_needs_two_waypoints()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var route = PlaceRoute(mission, (4000, 4000), (6000, 4000));
        // Closing appends the start as a closing point; opening drops it again, back to two
        // points.
        mission.Routes.RequestClosed(route, true);
        mission.Routes.RunRequest();
        Assert.True(mission.Index.Route(route)!.Closed);
        mission.Routes.RequestClosed(route, false);
        mission.Routes.RunRequest();
        Assert.Equal(2, mission.Index.Route(route)!.Points.Count);
        var single = PlaceRoute(mission, (8000, 8000));
        mission.Routes.RequestClosed(single, true);
        mission.Routes.RunRequest();
        Assert.Equal("A loop needs at least two waypoints.", mission.Routes.Failure);
    }

    [Fact]
    public void A_loop_takes_a_waypoint_on_its_closing_leg_and_opens_when_one_is_left()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var route = PlaceRoute(mission, (4000, 4000), (6000, 4000));
        mission.Routes.RequestClosed(route, true);
        mission.Routes.RunRequest();
        // On a loop the last leg is the closing one, from (6000, 4000) back to (4000, 4000), so
        // its midpoint 5000 goes in before the closing point.
        mission.Routes.RequestInsert(route, 1);
        mission.Routes.RunRequest();
        Assert.Equal([new(4000, 4000), new(6000, 4000), new(5000, 4000), new(4000, 4000)],
            mission.Index.Route(route)!.Points.Select(point => (point.X, point.Y)));
        for (var i = 0; i < 2; i++)
        {
            // Removing index 0 twice takes away the 4000 and 6000 waypoints; with one left the
            // loop opens, so no closing point remains and only 5000 is left.
            mission.Routes.RequestRemove(route, 0);
            mission.Routes.RunRequest();
        }
        Assert.Equal(5000, mission.Index.Route(route)!.Points.Single().X);
    }

    [Fact]
    public void A_group_walks_a_route_which_then_is_not_deleted()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        var route = PlaceRoute(mission, (4000, 4000), (6000, 4000));
        // Giving the group this route as an order adds the group to the route's WalkedBy list.
        mission.Orders.RequestRoute(group, 0, route);
        mission.Orders.RunRequest();
        Assert.Equal([group], mission.Index.Route(route)!.WalkedBy);
        mission.Routes.RequestDelete(route);
        mission.Routes.RunRequest();
        // The walked route is refused for deletion, while the unused one below is removed.
        Assert.Equal("The mission references it; its view says what.", mission.Routes.Failure);
        var unused = PlaceRoute(mission, (8000, 8000));
        mission.Routes.RequestDelete(unused);
        mission.Routes.RunRequest();
        Assert.Null(mission.Index.Route(unused));
    }

    [Fact]
    public void Areas_are_dragged_out_as_a_box_or_a_circle_and_a_zero_drag_makes_none()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var box = mission.Index.Area(PlaceArea(mission, false, new(4000, 4000, 0), new(5000, 6000, 0)))!.Area;
        // A box keeps the release point as its B corner.
        Assert.Equal((5000, 6000), (box.B.X, box.B.Y));
        var circle = mission.Index.Area(PlaceArea(mission, true, new(8000, 8000, 0), new(8300, 8400, 0)))!.Area;
        // The radius is the press-to-release distance: the square root of 300² + 400² is 500.
        Assert.Equal(500, circle.Radius);
        var count = mission.Index.Areas.Count;
        mission.AreaPlacing.BeginBox();
        mission.AreaPlacing.Press(new(4000, 4000, 0));
        // Only y changes, so the box has zero width and RunRequest adds no area.
        mission.AreaPlacing.Release(new(4000, 7000, 0));
        mission.AreaPlacing.RunRequest();
        Assert.Equal(count, mission.Index.Areas.Count);
    }

    [Fact]
    public void A_release_off_the_ground_ends_the_box_where_the_drag_last_was()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        mission.AreaPlacing.BeginBox();
        mission.AreaPlacing.Press(new(4000, 4000, 0));
        mission.AreaPlacing.Hover(new(5000, 6000, 0));
        // Release off the ground passes null, and the box ends at the last Hover point instead.
        mission.AreaPlacing.Release(null);
        mission.AreaPlacing.RunRequest();
        var box = mission.Index.Area(((AreaSelection)mission.Selection.Current!).Guid)!.Area;
        Assert.Equal((5000, 6000), (box.B.X, box.B.Y));
    }

    [Fact]
    public void A_cancelled_route_places_nothing()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var count = mission.Index.Routes.Count;
        mission.Placing.BeginNew();
        mission.Placing.Click(new Camera(), Corner, new Vec3i(4000, 4000, 0));
        // Cancel drops the unfinished route, so no route is added and nothing goes onto the undo
        // history.
        mission.Placing.Cancel();
        mission.Placing.RunRequest();
        Assert.Equal(count, mission.Index.Routes.Count);
        Assert.False(mission.History.CanUndo);
    }

    [Fact]
    public void Routes_and_areas_are_not_placed_at_once()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        mission.Placing.BeginNew();
        Assert.Equal("A route is being placed.", mission.AreaPlacing.WhyNoStart);
        // While a route is being placed, BeginBox is refused and AreaPlacing stays inactive.
        mission.AreaPlacing.BeginBox();
        Assert.False(mission.AreaPlacing.Active);
        mission.Placing.Cancel();
        mission.AreaPlacing.BeginCircle();
        // The same rule holds the other way: while a circle is being placed, route placing gives
        // its reason.
        Assert.Equal("A trigger area is being placed.", mission.Placing.WhyNoStart);
    }

    [Fact]
    public void A_box_becomes_a_circle_whose_radius_is_kept_to_at_least_ten()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var area = PlaceArea(mission, false, new(4000, 4000, 0), new(5000, 6000, 0));
        mission.Areas.RequestShape(area, true);
        mission.Areas.RunRequest();
        Assert.Equal(1, mission.Index.Area(area)!.Area.Shape);
        // CommitRadius writes at once with no RunRequest, and a radius below 10, here -5, is
        // raised to 10.
        mission.Mover.CommitRadius(area, -5);
        Assert.Equal(10, mission.Index.Area(area)!.Area.Radius);
    }

    [Fact]
    public void A_trigger_tests_an_area_which_then_is_not_deleted()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var area = PlaceArea(mission, false, new(4000, 4000, 0), new(5000, 6000, 0));
        var made = mission.NewTrigger(area);
        var other = mission.NewTrigger();
        mission.Actions.RequestAddArea(other, area);
        mission.Actions.RunRequest();
        // TestedBy lists the trigger made over the area and the one that added it later, in that
        // order.
        Assert.Equal([made, other], mission.Index.Area(area)!.TestedBy);
        mission.Areas.RequestDelete(area);
        mission.Areas.RunRequest();
        Assert.Equal("A trigger references it; its view says which.", mission.Areas.Failure);
        var unused = PlaceArea(mission, true, new(8000, 8000, 0), new(8300, 8400, 0));
        mission.Areas.RequestDelete(unused);
        mission.Areas.RunRequest();
        Assert.Null(mission.Index.Area(unused));
    }
}
