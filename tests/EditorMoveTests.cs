/*
 * Checks how the editor moves mission objects: a typed position for one group member, a whole
 * group moved on or off its route start, the player's squad that cannot be moved by itself, a drag
 * on the gizmo's east arrow, and a structure moved into another group. Each test builds a mission
 * through EditorFixture and acts through mission.Mover, Gizmo or Members. It reads results back by
 * key through mission.Index, and several tests then undo through mission.History to check that the
 * change was one step.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.Scene;
using Brirator.Engine.World;

namespace Tests;

public class EditorMoveTests
{
    /// <summary>
    /// Places one chassis-1 Cybrid HERC beside the player, which gives it a group of its own, then
    /// adds a second HERC into that group; the returned SceneObject is member 1, the second one.
    /// </summary>
    private static (EditorMission Mission, short Group, SceneObject Second) TwoHercs(EditorFixture fixture)
    {
        var mission = fixture.NewMission();
        var group = EditorPlacementTests.Placed(mission, (m, x, y) => m.Hercs.Add(1, MissionSide.Cybrid, x, y));
        Assert.Null(mission.Hercs.Add(1, MissionSide.Cybrid, 0, 0, group));
        return (mission, group, mission.Index.MembersOf(group)[1]);
    }

    [Fact]
    public void A_typed_position_gives_a_member_its_own_point_and_return_to_formation_drops_it()
    {
        using var fixture = new EditorFixture();
        var (mission, _, second) = TwoHercs(fixture);
        // The key is kept because later reads look the object up again through Index.ObjectOf(key)
        // rather than through the SceneObject held here.
        var key = mission.Index.KeyOf(second)!.Value;
        var before = second.Object.Position;
        var points = mission.Source.Mission.Points.Length;
        // Example: a member at (X, Y) is committed to (X + 500, Y - 700) and is then expected to
        // stand on a point of its own.
        mission.Mover.Commit(new ObjectTarget(key), before, before.X + 500, before.Y - 700, 0);
        var moved = mission.Index.ObjectOf(key)!.Object.Position;
        Assert.Equal((before.X + 500, before.Y - 700), (moved.X, moved.Y));
        Assert.True(mission.Mover.StandsOnOwnPoint(key));

        // Reattach must leave Points.Length equal to the count taken before the typed move, so
        // returning to formation leaves no extra point behind; the member also goes back to its
        // first position.
        mission.Mover.Reattach(key);
        Assert.Null(mission.Mover.Failure);
        Assert.False(mission.Mover.StandsOnOwnPoint(key));
        Assert.Equal(before, mission.Index.ObjectOf(key)!.Object.Position);
        Assert.Equal(points, mission.Source.Mission.Points.Length);
        // A single Undo reverses only the Reattach, so the member is on its own point again.
        mission.History.Undo();
        Assert.True(mission.Mover.StandsOnOwnPoint(key));
    }

    [Fact]
    public void A_group_moved_off_its_route_start_gets_its_own_point_and_start_at_its_route_takes_it_back()
    {
        using var fixture = new EditorFixture();
        var (mission, group, second) = TwoHercs(fixture);
        var before = second.Object.Position;
        var at = mission.Mover.PositionOf(new GroupTarget(group));
        // A plain group move of +1000 on X carries the second member the same 1000 and leaves the
        // group on its route start.
        mission.Mover.Commit(new GroupTarget(group), at, at.X + 1000, at.Y, 0);
        Assert.Equal(before.X + 1000, mission.Index.MembersOf(group)[1].Object.Position.X);
        Assert.True(mission.Mover.OnRouteStart(group));
        // With Detach set, the group goes to +3000 instead and leaves its route start, which is
        // what makes CanReturnToRoute true.
        mission.Mover.Commit(new GroupTarget(group, Detach: true), at, at.X + 3000, at.Y, 0);
        Assert.Equal(before.X + 3000, mission.Index.MembersOf(group)[1].Object.Position.X);
        Assert.True(mission.Mover.CanReturnToRoute(group));

        // ReturnToRoute brings the member back from before.X + 3000 to before.X + 1000, where the
        // route start was left by the first commit.
        mission.Mover.ReturnToRoute(group);
        Assert.True(mission.Mover.OnRouteStart(group));
        Assert.Equal(before.X + 1000, mission.Index.MembersOf(group)[1].Object.Position.X);
    }

    [Fact]
    public void The_players_squad_has_no_handles_of_its_own()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var squad = mission.Index.KeyOf(EditorPlacementTests.Player(mission))!.Value;
        Assert.Equal("The player's squad spreads from group 0's point: move group 0 to move it.", mission.Mover.WhyFixed(squad));
        // TargetOf gives null for the squad's key, so there is nothing for a handle to move.
        Assert.Null(mission.Mover.TargetOf(new ObjectSelection(squad.Row, squad.Guid)));
    }

    [Fact]
    public void Dragging_the_east_arrow_moves_the_selection_east_in_one_undo_step()
    {
        using var fixture = new EditorFixture();
        var (mission, _, _) = TwoHercs(fixture);
        var key = (ObjectSelection)mission.Selection.Current!;
        var before = mission.Index.ObjectOf(key)!.Object.Position;
        var eye = new EditorCamera();
        // The top-down eye is centred on the selection, so in an 800x800 viewport the object sits
        // at (400, 400); the press at (440, 400) is 40 pixels east and the drag goes 40 pixels
        // further.
        eye.EnterTopDown(new System.Numerics.Vector3(before.X, before.Y, before.Z), 20000);
        var camera = new Brirator.Engine.Render.Camera();
        eye.ApplyTo(camera);
        var viewport = new System.Numerics.Vector2(800, 800);

        Assert.True(mission.Gizmo.TryBegin(camera, new(440, 400), viewport, false, false));
        mission.Gizmo.Drag(camera, new(480, 400), viewport);
        Assert.True(mission.Gizmo.End());
        var after = mission.Index.ObjectOf(key)!.Object.Position;
        Assert.True(after.X > before.X);
        Assert.Equal(before.Y, after.Y);
        // One Undo restores the whole position, so the begin, drag and end of the gesture form a
        // single history step.
        mission.History.Undo();
        Assert.Equal(before, mission.Index.ObjectOf(key)!.Object.Position);
    }

    [Fact]
    public void A_structure_moved_to_another_group_stays_where_it_stands_and_its_emptied_group_goes()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var from = EditorPlacementTests.Placed(mission, (m, x, y) => m.Placer.Add(0, MissionSide.Human, x, y));
        // The two structure groups stand 4000 apart on X, so the moved structure keeping its X
        // shows that it did not take the position of the target group.
        var to = EditorPlacementTests.Placed(mission, (m, x, y) => m.Placer.Add(0, MissionSide.Human, x + 4000, y));
        var moving = mission.Index.MembersOf(from)[0];
        var (key, stood) = (mission.Index.KeyOf(moving)!.Value, moving.Object.Position);
        mission.Members.Request(moving, to);
        mission.Members.RunRequest();
        Assert.Null(mission.Members.Failure);
        // The source group held only this structure, so after the move Index.Group gives null for
        // it.
        Assert.Null(mission.Index.Group(from));
        var moved = mission.Index.ObjectOf(key)!;
        Assert.Equal(to, mission.Index.GroupOf(moved)!.Guid);
        Assert.Equal((stood.X, stood.Y), (moved.Object.Position.X, moved.Object.Position.Y));
        // After the move, a second request into the same group and a request for the player's HERC
        // are both refused, each with its own reason.
        Assert.Equal("It is in that group already.", mission.Members.WhyNoMove(moved, to));
        Assert.Equal("It is in the player's squad, whose squadmates are added and removed in the Player's squad view.",
            mission.Members.WhyNoMove(EditorPlacementTests.Player(mission), to));
    }
}
