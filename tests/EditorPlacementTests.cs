/*
 * Checks what the Toolbox's add calls do: where a new object stands, which group it joins, and the
 * limits that make an add fail. An add returns null on success or a refusal string, and it selects
 * the new object, which is how Placed finds the group. Joins pass an existing group guid as the
 * last argument, and the tests count members through mission.Index.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.Scene;
using Brirator.Engine.World;

namespace Tests;

public class EditorPlacementTests
{
    /// <summary>
    /// The player's object is the first one whose planned entry has Squad set; First throws if a
    /// mission has none.
    /// </summary>
    internal static SceneObject Player(EditorMission mission) => mission.Index.Objects.First(o => mission.Index.Planned(o)!.Squad);

    /// <summary>Adds as the Toolbox's drop does, beside the player's HERC, and gives the new object's group.</summary>
    internal static short Placed(EditorMission mission, Func<EditorMission, int, int, string?> add)
    {
        // The drop point is 2000 east and 2000 north of the player's position, and the add must
        // return null for the selection read that follows to be the new object.
        var at = Player(mission).Object.Position;
        Assert.Null(add(mission, at.X + 2000, at.Y + 2000));
        var selected = (ObjectSelection)mission.Selection.Current!;
        return mission.Index.GroupOf(mission.Index.ObjectOf(selected)!)!.Guid;
    }

    [Fact]
    public void A_herc_from_the_toolbox_stands_in_a_group_of_its_own_where_it_was_dropped()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var at = Player(mission).Object.Position;
        var group = Placed(mission, (m, x, y) => m.Hercs.Add(1, MissionSide.Cybrid, x, y));
        var herc = Assert.Single(mission.Index.MembersOf(group));
        // Row 12 holds the HERC, and TypeIndex 1 matches the chassis passed to Hercs.Add.
        Assert.Equal((12, 1), (mission.Index.KeyOf(herc)!.Value.Row, mission.Index.Planned(herc)!.TypeIndex));
        Assert.Equal((at.X + 2000, at.Y + 2000), (herc.Object.Position.X, herc.Object.Position.Y));
        Assert.Equal(MissionSide.Cybrid, mission.Index.Group(group)!.Side);
        // Exactly one of the new group's orders differs from -1.
        Assert.Single(mission.Index.Group(group)!.Orders, order => order != -1);
        Assert.True(mission.History.CanUndo);
    }

    [Fact]
    public void Past_the_herc_limit_the_toolbox_refuses_and_adds_nothing()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // Only the 100th result is kept; because a new mission already holds the player's HERC in
        // row 12, 100 add calls reach the 100-slot limit that RosterLimits.Slots reports for that
        // row.
        var refusal = Enumerable.Range(0, 100).Select(_ => mission.Hercs.Add(0, MissionSide.Cybrid, 3000, 3000)).ToList()[^1];
        Assert.Equal("At maximum HERC limit (100).", refusal);
        Assert.Equal(100, DorbeVia.Core.Data.File.Msn.RosterLimits.Slots(mission.Source.Layout, 12));
        // After a refusal, WhyNoAdd keeps the same text.
        Assert.Equal(refusal, mission.Hercs.WhyNoAdd);
    }

    [Fact]
    public void A_herc_with_no_stock_fit_in_the_install_is_refused()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        Assert.Equal("The install has no stock fit for chassis 5.", mission.Hercs.Add(5, MissionSide.Cybrid, 3000, 3000));
        // A refused add leaves the history empty, so CanUndo stays false.
        Assert.False(mission.History.CanUndo);
    }

    [Fact]
    public void Flyers_join_the_selected_flight_until_its_formation_is_full()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var flight = Placed(mission, (m, x, y) => m.Flyers.Add(0, MissionSide.Cybrid, x, y));
        // Joining passes side Human and position (0, 0) into a Cybrid flight; the test checks only
        // the count. 1 placed plus 3 joined fills the 4 places, and a fifth add is refused.
        for (int i = 0; i < 3; i++) Assert.Null(mission.Flyers.Add(0, MissionSide.Human, 0, 0, flight));
        Assert.Equal(4, mission.Index.MembersOf(flight).Count);
        Assert.Equal("Its formation has places for 4 flyers, and each is taken.", mission.Flyers.Add(0, MissionSide.Cybrid, 0, 0, flight));
    }

    [Fact]
    public void A_herc_group_takes_eight_hercs_and_no_other_kind()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = Placed(mission, (m, x, y) => m.Hercs.Add(0, MissionSide.Cybrid, x, y));
        Assert.Equal("It is not a flyer group.", mission.Flyers.WhyNotJoin(group));
        // A HERC group refuses both a flyer join and a structure add, each with its own reason.
        Assert.Equal("It is not a group of structures.", mission.Placer.Add(0, MissionSide.Cybrid, 0, 0, group));
        // Seven joins after the first HERC make 8, the formation's full count.
        for (int i = 0; i < 7; i++) Assert.Null(mission.Hercs.Add(1, MissionSide.Cybrid, 0, 0, group));
        Assert.Equal(8, mission.Index.MembersOf(group).Count);
        Assert.Equal("Its formation has places for 8 HERCs, and each is taken.", mission.Hercs.Add(0, MissionSide.Cybrid, 0, 0, group));
    }

    [Fact]
    public void A_ground_vehicle_starts_a_convoy_that_takes_four()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var convoy = Placed(mission, (m, x, y) => m.Vehicles.Add(1, MissionSide.Human, x, y));
        for (int i = 0; i < 3; i++) Assert.Null(mission.Vehicles.Add(1, MissionSide.Human, 0, 0, convoy));
        Assert.Equal(4, mission.Index.MembersOf(convoy).Count);
        Assert.Equal("The convoy has places for 4 ground vehicles, and each is taken.", mission.Vehicles.Add(1, MissionSide.Human, 0, 0, convoy));
        // With no group given, Vehicles.Add refuses type 0 as a structure type rather than as a
        // full convoy.
        Assert.Equal("Structure type 0 is not a ground vehicle.", mission.Vehicles.Add(0, MissionSide.Human, 0, 0));
    }

    [Fact]
    public void A_structure_joins_the_selected_structure_group_at_its_own_point()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = Placed(mission, (m, x, y) => m.Placer.Add(0, MissionSide.Human, x, y));
        var at = Player(mission).Object.Position;
        // Unlike the HERC and flyer joins above, a structure joins at the position it is given:
        // 3000 west of the player.
        Assert.Null(mission.Placer.Add(0, MissionSide.Human, at.X - 3000, at.Y, group));
        var joined = mission.Index.MembersOf(group);
        Assert.Equal(2, joined.Count);
        Assert.Equal(at.X - 3000, joined[1].Object.Position.X);
    }

    [Fact]
    public void An_empty_slot_is_filled_with_a_member_in_that_place_and_the_selection_kept()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = Placed(mission, (m, x, y) => m.Hercs.Add(0, MissionSide.Cybrid, x, y));
        var selected = mission.Selection.Current;
        // Asks for a member in formation place 3 of the group; after the run it has MemberIndex 3,
        // and the selection is left as it was.
        mission.Hercs.RequestJoin(group, 3, 1);
        mission.Hercs.RunRequest();
        Assert.Null(mission.Hercs.Failure);
        Assert.Equal(2, mission.Index.MembersOf(group).Count);
        Assert.Equal(3, mission.Index.Planned(mission.Index.MembersOf(group)[1])!.MemberIndex);
        Assert.Equal(selected, mission.Selection.Current);
        // The same place asked for a second time is now taken, so the run fails and Failure
        // carries the reason.
        mission.Hercs.RequestJoin(group, 3, 1);
        mission.Hercs.RunRequest();
        Assert.Equal("Another version of the mission has a member in this place.", mission.Hercs.Failure);
    }

    [Fact]
    public void A_ready_made_base_lays_its_structures_as_one_group_in_one_undo_step()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var at = Player(mission).Object.Position;
        var template = BaseTemplates.All[0];
        // The base is laid 20000 east of the player. Row 14 then holds one entry per template
        // type, and a single Undo empties that row, so a new mission starts with none there.
        Assert.Null(mission.Placer.AddBase(template, MissionSide.Human, at.X + 20000, at.Y));
        Assert.Equal(template.Types.Count, mission.Source.Layout.Entries(14).Count());
        mission.History.Undo();
        Assert.Empty(mission.Source.Layout.Entries(14));
    }
}
