/*
 * Tests the mission editor's trigger and countdown editing through a queue-then-run pattern. A
 * request is queued on ActionEditor or TimerEditor, RunRequest applies it, and the editor's
 * Failure text is read back; null means the change went through. Helper extensions create areas
 * and triggers and take the new item's Guid from the current selection. The tests then check the
 * mission source's layout entries (row 10 for triggers, 11 for countdowns), the four area slots,
 * fired lists and the blocker lists that refuse a delete.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.Numerics;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

internal static class TriggerJobs
{
    /// <summary>
    /// Draws a box from (at, at) to (at + 50, at + 50) at height 0, so at = 100 spans 100 to 150;
    /// callers space areas 100 apart so the boxes don't overlap. CreateBox returns null on success,
    /// and the cast throws unless the new area is left selected.
    /// </summary>
    public static short Area(this EditorMission mission, int at)
    {
        Assert.Null(mission.Areas.CreateBox(new Vec3i(at, at, 0), new Vec3i(at + 50, at + 50, 0)));
        return ((AreaSelection)mission.Selection.Current!).Guid;
    }

    /// <summary>
    /// The default of -1 makes a trigger tied to no area. Its Guid is read from the selection, so
    /// this relies on creation selecting the new trigger.
    /// </summary>
    public static short Trigger(this EditorMission mission, short area = -1)
    {
        mission.Actions.RequestCreate(area);
        mission.Actions.RunRequest();
        return ((ActionSelection)mission.Selection.Current!).Guid;
    }

    /// <summary>
    /// The request only queues the change. Failure is read after RunRequest has applied it, so it
    /// reflects this request.
    /// </summary>
    public static string? Run(this ActionEditor actions, Action request)
    {
        request();
        actions.RunRequest();
        return actions.Failure;
    }

    /// <summary>
    /// Same queue, run and read sequence for countdowns, with TimerEditor's own RunRequest and
    /// Failure.
    /// </summary>
    public static string? Run(this TimerEditor timers, Action request)
    {
        request();
        timers.RunRequest();
        return timers.Failure;
    }
}

public class EditorTriggerTests
{
    [Fact]
    public void A_new_trigger_tests_the_area_it_was_made_from_and_is_selected()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var area = mission.Area(100);
        var trigger = mission.Trigger(area);
        // Areas always returns four slots; unused slots hold -1.
        Assert.Equal([area, -1, -1, -1], ActionEditing.Areas(mission.Source, trigger));
        // Undo reverses only the last step, the trigger's creation, so its row 10 entry is gone
        // while the area stays.
        mission.History.Undo();
        Assert.Null(mission.Source.Layout.Entry(10, trigger));
    }

    [Fact]
    public void Who_fires_it_is_written_and_needs_a_target_in_the_mission()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        var actions = mission.Actions;
        // WhyNoType asks ahead of a request why type 8 can't be chosen; a new mission has no flyer
        // to aim it at.
        Assert.Equal("The mission has no flyer to be its target.", actions.WhyNoType(trigger, 8));
        // The new trigger's type doesn't test a particular object, so even target 0 is refused.
        Assert.Equal("Only a trigger tested on a particular HERC, flyer, structure or group has a target.",
            actions.Run(() => actions.RequestTarget(trigger, 0)));
        // A new mission holds at least one HERC roster entry; First throws otherwise.
        var herc = mission.Source.Layout.Entries<MechRosterEntry144>().First().Guid;
        // Type 7 accepts a target, so the HERC's Guid is then taken and written to TargetRef.
        Assert.Null(actions.Run(() => actions.RequestType(trigger, 7)));
        Assert.Null(actions.Run(() => actions.RequestTarget(trigger, herc)));
        Assert.Equal(herc, ActionEditing.Fields(mission.Source, trigger).TargetRef);
        Assert.Equal("That target is not in the mission.", actions.Run(() => actions.RequestTarget(trigger, 999)));
    }

    [Fact]
    public void A_trigger_tests_four_areas_at_most_and_each_once()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // Five areas at 100, 200, 300, 400 and 500.
        var areas = Enumerable.Range(1, 5).Select(at => mission.Area(at * 100)).ToArray();
        var trigger = mission.Trigger(areas[0]);
        var actions = mission.Actions;
        Assert.Equal("It tests that area already.", actions.Run(() => actions.RequestAddArea(trigger, areas[0])));
        // areas[1..4] is indices 1 to 3, which together with the first area fill all four slots.
        foreach (var area in areas[1..4]) Assert.Null(actions.Run(() => actions.RequestAddArea(trigger, area)));
        Assert.Equal("It already tests 4 areas, the most it can hold.",
            actions.Run(() => actions.RequestAddArea(trigger, areas[4])));
        // Setting slot 0 to an area already held in slot 1 is refused like a duplicate add.
        Assert.Equal("It tests that area already.", actions.Run(() => actions.RequestArea(trigger, 0, areas[1])));
        // Removing slot 0 shifts the later areas down and leaves -1 in the last slot, as the next
        // assertion shows.
        Assert.Null(actions.Run(() => actions.RequestRemoveArea(trigger, 0)));
        Assert.Equal([areas[1], areas[2], areas[3], -1], ActionEditing.Areas(mission.Source, trigger));
    }

    [Fact]
    public void Campaign_variable_changes_stop_at_ten()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        var actions = mission.Actions;
        // Ten pairs are accepted; the eleventh is refused with the limit message.
        for (int i = 0; i < 10; i++) Assert.Null(actions.Run(() => actions.RequestAddPair(trigger)));
        Assert.Equal("It already lists 10 campaign variable changes, the most it can hold.",
            actions.Run(() => actions.RequestAddPair(trigger)));
    }

    [Fact]
    public void It_brings_in_a_group_but_not_the_squad_and_the_group_blocks_its_delete()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        var actions = mission.Actions;
        var squad = SquadRoster.Squad(mission.Source);
        // WhyNoFollow refuses the squad before any request is queued.
        Assert.Equal("The player's squad is in the mission from the start.", actions.WhyNoFollow(new BringsInGroup(squad)));
        // Adding a Cybrid HERC at (300, 300) creates a second group, which Single finds by
        // excluding the squad; Single throws if there is not exactly one.
        Assert.Null(mission.Hercs.Add(0, Brirator.Engine.World.MissionSide.Cybrid, 300, 300));
        var group = mission.Source.Layout.Entries<MissionGroup164>().Select(e => e.Guid).Single(g => g != squad);
        Assert.Null(actions.Run(() => actions.RequestFollow(trigger, new BringsInGroup(group))));
        // The group now refers to the trigger, so it appears among the blockers that would refuse
        // the trigger's delete.
        Assert.Equal([group], actions.BlockersOf(trigger).Groups);
    }

    [Fact]
    public void A_trigger_starting_a_countdown_cannot_be_deleted_until_it_is_removed()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        var actions = mission.Actions;
        Assert.Null(actions.Run(() => actions.RequestNewCountdown(trigger)));
        // Assert.Single both checks that there is exactly one countdown and returns it.
        var countdown = Assert.Single(actions.BlockersOf(trigger).Countdowns);
        Assert.Equal("Something references it; its view says what.", actions.Run(() => actions.RequestDelete(trigger)));
        Assert.Null(actions.Run(() => actions.RequestRemoveCountdown(trigger, countdown)));
        // Only one action remains: the trigger under test. The trigger the countdown fired was
        // removed along with it.
        Assert.Single(mission.Source.Layout.Entries<MissionAction82>());
        Assert.Null(actions.Run(() => actions.RequestDelete(trigger)));
        Assert.Null(mission.Source.Layout.Entry(10, trigger));
    }

    [Fact]
    public void Removing_a_countdown_takes_its_own_trigger_and_puts_the_group_it_brought_in_back_at_the_start()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        var actions = mission.Actions;
        actions.Run(() => actions.RequestNewCountdown(trigger));
        var countdown = actions.BlockersOf(trigger).Countdowns.Single();
        // A countdown made from a trigger fires a trigger of its own, held in its first fired
        // slot.
        var own = TimerEditing.Fired(mission.Source, countdown)[0];
        mission.Hercs.Add(0, Brirator.Engine.World.MissionSide.Cybrid, 300, 300);
        // Last assumes the group created by the HERC just added is the final group entry.
        var group = mission.Source.Layout.Entries<MissionGroup164>().Last().Guid;
        Assert.Null(actions.Run(() => actions.RequestFollow(own, new BringsInGroup(group))));
        // Removal previews what deleting the countdown would change before it is done.
        Assert.Equal([group], DelayedActions.Removal(mission.Source, countdown).Groups);
        Assert.Null(actions.Run(() => actions.RequestRemoveCountdown(trigger, countdown)));
        Assert.Null(mission.Source.Layout.Entry(10, own));
        // The group's DeploymentActionRef goes back to -1, the value for being present from the
        // start.
        Assert.Equal(-1, mission.Source.Layout.Entry<MissionGroup164>(group)!.Fields.DeploymentActionRef);
    }

    [Fact]
    public void A_countdown_fires_ten_triggers_at_most_and_takes_its_delay()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var timers = mission.Timers;
        // The method group converts to Action. A created countdown fires nothing yet, since ten
        // additions fit before the limit.
        Assert.Null(timers.Run(timers.RequestCreate));
        var countdown = ((TimerSelection)mission.Selection.Current!).Guid;
        Assert.Null(timers.Run(() => timers.RequestDelay(countdown, 90)));
        Assert.Equal(90, TimerEditing.Fields(mission.Source, countdown).Delay);
        var start = mission.Trigger();
        Assert.Null(timers.Run(() => timers.RequestStart(countdown, start)));
        Assert.Equal(start, TimerEditing.Start(mission.Source, countdown));
        for (int i = 0; i < 10; i++) Assert.Null(timers.Run(() => timers.RequestNewFired(countdown)));
        // WhyNoAddFired gives the same refusal as the queued request below, without running
        // anything.
        Assert.Equal("It already fires 10 triggers, the most it can hold.", timers.WhyNoAddFired(countdown));
        Assert.Equal("It already fires 10 triggers, the most it can hold.",
            timers.Run(() => timers.RequestAddFired(countdown, start)));
        var second = TimerEditing.Fired(mission.Source, countdown)[1];
        // Removing slot 0 shifts the list: the former second entry moves to slot 0 and slot 9
        // becomes -1.
        Assert.Null(timers.Run(() => timers.RequestRemoveFired(countdown, 0)));
        Assert.Equal(second, TimerEditing.Fired(mission.Source, countdown)[0]);
        Assert.Equal(-1, TimerEditing.Fired(mission.Source, countdown)[9]);
    }

    [Fact]
    public void A_deleted_countdown_is_gone_and_a_second_delete_is_refused()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var timers = mission.Timers;
        timers.Run(timers.RequestCreate);
        var countdown = ((TimerSelection)mission.Selection.Current!).Guid;
        Assert.Null(timers.Run(() => timers.RequestDelete(countdown)));
        Assert.Null(mission.Source.Layout.Entry(11, countdown));
        // The second delete finds no row 11 entry and is refused instead of throwing.
        Assert.Equal("That countdown is not in the mission.", timers.Run(() => timers.RequestDelete(countdown)));
    }
}
