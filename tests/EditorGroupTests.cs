/*
 * Tests group-level edits on new missions: deployment triggers, formations, base pads, group
 * deletion, squadmates, squad target handling and a group's orders. Each edit is staged with a
 * Request call and applied by RunRequest, and Failure is then read for the refusal text. The
 * results are checked through mission.Index, mission.Fitter and the order slots. Group 0 is the
 * player's squad throughout; the refusal texts show the squad is held to its own rules for
 * deployment, formation and deletion.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public class EditorGroupTests
{
    [Fact]
    public void A_group_waits_on_a_trigger_but_the_squad_never_does()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        var trigger = mission.NewTrigger();
        // Sets the trigger the group waits on; the group index then reports it as waiting.
        mission.Actions.RequestDeployment(group, trigger);
        mission.Actions.RunRequest();
        Assert.Equal(trigger, mission.Index.Group(group)!.DeploymentAction);
        Assert.True(mission.Index.Group(group)!.Waiting);
        // Group 0 is the player's squad, which is refused a deployment trigger.
        mission.Actions.RequestDeployment(0, trigger);
        mission.Actions.RunRequest();
        Assert.Equal("The player's squad is in the mission from the start.", mission.Actions.Failure);
    }

    [Fact]
    public void A_formation_is_set_but_not_on_the_squad()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // Formation 1 is written into the group's setup.
        mission.Formations.Request(group, 1);
        mission.Formations.RunRequest();
        Assert.Equal(1, mission.Index.Group(group)!.Setup.FormationId);
        // The same formation on the squad, group 0, is refused.
        mission.Formations.Request(0, 1);
        mission.Formations.RunRequest();
        Assert.Equal("Not set here for the player's squad: the briefing map stands it in its first order's formation.",
            mission.Formations.Failure);
    }

    [Fact]
    public void A_base_pad_is_laid_only_under_a_formation_with_one_and_goes_with_it()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddStructure(), 14);
        // Before any formation change the group has no pad to lay.
        Assert.Equal("Its formation has no pad to lay.", mission.Pads.WhyFixed(group));
        // Formation 5 allows a pad, so the pad request that follows succeeds and PaintsGround
        // turns on.
        mission.Formations.Request(group, 5);
        mission.Formations.RunRequest();
        mission.Pads.Request(group, true);
        mission.Pads.RunRequest();
        Assert.True(mission.Index.Group(group)!.Setup.PaintsGround);
        // Going back to formation 0 clears PaintsGround: the pad depends on the formation.
        mission.Formations.Request(group, 0);
        mission.Formations.RunRequest();
        Assert.False(mission.Index.Group(group)!.Setup.PaintsGround);
    }

    [Fact]
    public void A_group_is_deleted_with_its_members_unless_referenced_or_the_squad()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        var group = mission.GroupOf(herc);
        // An objective on the group makes the mission reference it, so the delete below is
        // refused.
        mission.Objectives.RequestCreate(new GroupSelection(group));
        mission.Objectives.RunRequest();
        mission.GroupDeleter.Request(group);
        mission.GroupDeleter.RunRequest();
        Assert.Equal("the mission references or needs it or a member; its Properties view says what.", mission.GroupDeleter.Failure);
        // Undo takes back the objective, leaving the group free to delete.
        mission.History.Undo();
        mission.GroupDeleter.Request(group);
        mission.GroupDeleter.RunRequest();
        Assert.Null(mission.Index.Group(group));
        // Deleting the group also removes its Herc's record.
        Assert.Null(mission.Fitter.Record(herc));
        mission.GroupDeleter.Request(0);
        mission.GroupDeleter.RunRequest();
        Assert.Equal("it is the player's squad, which every mission has.", mission.GroupDeleter.Failure);
    }

    [Fact]
    public void Squadmates_take_the_players_chassis_up_to_three_and_a_referenced_one_stays()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // Four adds: the first three succeed, and the fourth is refused because all three
        // positions are filled.
        for (var i = 0; i < 4; i++)
        {
            mission.Squad.RequestAdd();
            mission.Squad.RunRequest();
        }
        Assert.Equal("The squad already has 3 squadmates, one in each squad position beside the player's.", mission.Squad.Failure);
        // Each squadmate is given type index 0, the chassis the test name calls the player's.
        Assert.All(mission.Squad.Squadmates, mate => Assert.Equal(0, mission.Fitter.Record(mate)!.TypeIndex));
        var (first, second, third) = (mission.Squad.Squadmates[0], mission.Squad.Squadmates[1], mission.Squad.Squadmates[2]);
        mission.Objectives.RequestCreate(new ObjectSelection(12, first));
        mission.Objectives.RunRequest();
        // RequestRemove takes a squad position rather than a list index. Position 1 is
        // Squadmates[0], which the objective references, so it is refused. Position 2 then removes
        // the second mate, leaving first and third.
        mission.Squad.RequestRemove(1);
        mission.Squad.RunRequest();
        Assert.Equal("The mission references or needs it; its view says what.", mission.Squad.Failure);
        mission.Squad.RequestRemove(2);
        mission.Squad.RunRequest();
        Assert.Equal([first, third], mission.Squad.Squadmates);
        Assert.Null(mission.Fitter.Record(second));
    }

    [Fact]
    public void Data_link_target_handling_is_set_and_flagged_without_a_squad_order_target()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // A new mission starts without the flag.
        Assert.False(mission.SquadTargetHandling.DataLinkWithoutTarget);
        mission.SquadTargetHandling.Request(SquadTargetHandlingEditor.CompletesDataLink);
        mission.SquadTargetHandling.RunRequest();
        Assert.Equal(SquadTargetHandlingEditor.CompletesDataLink, mission.SquadTargetHandling.Current);
        // With CompletesDataLink set, the flag turns on for this new mission.
        Assert.True(mission.SquadTargetHandling.DataLinkWithoutTarget);
    }

    [Fact]
    public void Orders_are_added_moved_and_removed()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // A new group starts with one order slot.
        var first = mission.Orders.Slots(group)[0].Guid;
        mission.Orders.RequestAdd(group);
        mission.Orders.RunRequest();
        var second = mission.Orders.Slots(group)[1].Guid;
        // Moving slot 1 to slot 0 swaps the two orders; removing slot 1 then drops the original
        // first.
        mission.Orders.RequestMove(group, 1, 0);
        mission.Orders.RunRequest();
        Assert.Equal([second, first], mission.Orders.Slots(group).Select(slot => slot.Guid));
        mission.Orders.RequestRemove(group, 1);
        mission.Orders.RunRequest();
        Assert.Equal([second], mission.Orders.Slots(group).Select(slot => slot.Guid));
    }

    [Fact]
    public void A_ramming_order_is_aimed_at_the_squad_and_keeps_a_target()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        var group = mission.GroupOf(herc);
        // Sets the verb of slot 0 to 1, the ramming verb by the test's name.
        mission.Orders.RequestVerb(group, 0, 1);
        mission.Orders.RunRequest();
        var order = mission.Orders.Slots(group)[0].Order;
        // The verb comes with subject kind 0 and reference 0, which the test name reads as aimed
        // at the squad.
        Assert.Equal((1, 0, 0), (order.Verb, order.SubjectKind, order.SubjectRef));
        // Clearing the subject with -1, -1 is refused, because the order needs one.
        mission.Orders.RequestSubject(group, 0, -1, -1);
        mission.Orders.RunRequest();
        Assert.Equal("That order needs a subject.", mission.Orders.Failure);
    }

    [Fact]
    public void An_order_ends_when_a_trigger_activates()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        var trigger = mission.NewTrigger();
        // Order 0 ends when the trigger activates; the trigger is stored as the order's ActionRef.
        mission.Orders.RequestAction(group, 0, trigger);
        mission.Orders.RunRequest();
        Assert.Equal(trigger, mission.Orders.Slots(group)[0].Order.ActionRef);
    }

    [Fact]
    public void A_flyer_group_is_not_ordered_to_ram()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        Assert.Null(mission.Flyers.Add(0, MissionSide.Cybrid, 4000, 4000));
        // The new flyer group is the last entry in the group index.
        var group = mission.Index.Groups[^1].Guid;
        // The same ramming verb is refused for a flyer group.
        mission.Orders.RequestVerb(group, 0, 1);
        mission.Orders.RunRequest();
        Assert.Equal("Not for a flyer group: the game has no flyer behavior for it, and crashes.", mission.Orders.Failure);
    }

    [Fact]
    public void A_group_holds_at_most_ten_orders()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // The group already has one order, so nine adds succeed and the tenth is refused, leaving
        // 10 slots.
        for (var i = 0; i < 10; i++)
        {
            mission.Orders.RequestAdd(group);
            mission.Orders.RunRequest();
        }
        Assert.Equal("All 10 order slots are filled.", mission.Orders.Failure);
        Assert.Equal(10, mission.Orders.Slots(group).Count);
    }

    [Fact]
    public void A_herc_groups_only_order_stays_whether_or_not_it_has_a_heading()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // Removing the only order is refused twice. It is refused first while the group has no
        // heading, and again after heading 90 is set, since a Herc group needs an order either
        // way.
        mission.Orders.RequestRemove(group, 0);
        mission.Orders.RunRequest();
        Assert.Equal("A group with no heading must have at least one order.", mission.Orders.Failure);
        mission.Headings.Request(16, group, 90);
        mission.Headings.RunRequest();
        mission.Orders.RequestRemove(group, 0);
        mission.Orders.RunRequest();
        Assert.Equal("A HERC group must have at least one order.", mission.Orders.Failure);
        Assert.Single(mission.Orders.Slots(group));
    }

    [Fact]
    public void A_first_order_keeps_its_route_while_the_group_has_no_point_of_its_own()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // Route -1 clears the first order's route. It is refused because the group stands on that
        // route.
        mission.Orders.RequestRoute(group, 0, -1);
        mission.Orders.RunRequest();
        Assert.Equal("With no point of its own, the group stands on its first order's route, so that order needs one.",
            mission.Orders.Failure);
    }
}
