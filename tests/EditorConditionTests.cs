/*
 * Tests the editor's condition, presence and random loadout table edits. Each test opens a new
 * mission on its own temporary copy of the sample install through EditorFixture. Every edit runs
 * the same way: a Request call stages it, RunRequest applies it, and Failure then holds the
 * refusal text, or null when the edit was made. The helpers below wrap that sequence so a test can
 * assert on the returned text. Most results are then read back through the static editing classes
 * against mission.Source.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public class EditorConditionTests
{
    /// <summary>
    /// Add returns null on success, so a refused add fails the test here. The Herc is Cybrid-side
    /// and gets at for both of its last two arguments, 300 by default. The cast throws if the add
    /// leaves anything other than an object selection current.
    /// </summary>
    private static ObjectSelection Herc(EditorMission mission, int at = 300)
    {
        Assert.Null(mission.Hercs.Add(0, MissionSide.Cybrid, at, at));
        return (ObjectSelection)mission.Selection.Current!;
    }

    /// <summary>
    /// Returns the refusal text for the rule, or null once it is written.
    /// </summary>
    private static string? Present(EditorMission mission, PresenceTarget target, PresenceRule rule)
    {
        mission.Presence.RequestRule(target, rule);
        mission.Presence.RunRequest();
        return mission.Presence.Failure;
    }

    /// <summary>
    /// Same pattern as Present: request, run, return Failure; the table overload below does the
    /// same for random tables.
    /// </summary>
    private static string? Run(ConditionEditor conditions, Action request)
    {
        request();
        conditions.RunRequest();
        return conditions.Failure;
    }

    private static string? Run(RandomTableEditor tables, Action request)
    {
        request();
        tables.RunRequest();
        return tables.Failure;
    }

    /// <summary>
    /// The first listed operator serves as the comparison in the tests' variable clauses, and the
    /// same value is expected back when a rule is read.
    /// </summary>
    private static readonly short Equals = ConditionEditing.Operators[0];

    [Fact]
    public void Present_when_writes_a_rule_that_reads_back_and_its_test_is_edited_but_not_deleted()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // These tests use row 12 for Hercs, 13 for flyers and 16 for groups.
        var herc = PresenceTarget.Of(12, Herc(mission).Guid);
        // Present when variable 5 equals 1, with a 30% chance.
        var rule = new PresenceRule([new VariableClause(5, Equals, 1)], ChanceClause.OfPercent(30));
        Assert.Null(Present(mission, herc, rule));
        Assert.Equal(rule, PresenceRules.Read(mission.Source, herc).Rule);
        // Writing the rule created condition records; the flag test among them is edited below.
        var test = ConditionEditing.Records(mission.Source).First(c => c.Type == TriggerConditions.FlagTest).GUID;
        var conditions = mission.Conditions;
        Assert.Null(Run(conditions, () => conditions.RequestValue(test, 7)));
        // The edit to condition 7 shows up in the rule read back, so the rule is read from those
        // same records.
        Assert.Equal(new VariableClause(5, Equals, 7), PresenceRules.Read(mission.Source, herc).Rule!.Variables[0]);
        // Deletion is refused while the rule refers to the test.
        Assert.Equal("Records reference it.", Run(conditions, () => conditions.RequestDelete(test)));
        // Requiring condition test + 1 is refused because it comes later; StartsWith leaves the
        // rest of the message unchecked.
        Assert.StartsWith($"Condition {test + 1} comes after it",
            Run(conditions, () => conditions.RequestRequirement(test, (short)(test + 1))));
    }

    [Fact]
    public void A_new_mission_is_played_outside_the_campaign_so_a_variable_test_is_warned_of_and_an_archived_one_is_not()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // A new mission and an archived one differ here, and Presence and Debrief agree on each.
        Assert.False(mission.Presence.Campaign());
        Assert.False(mission.Debrief.Campaign());
        var archived = fixture.Open("SAMPLE");
        Assert.True(archived.Presence.Campaign());
        Assert.True(archived.Debrief.Campaign());
    }

    [Fact]
    public void An_unused_condition_is_deleted_and_a_range_is_made_only_over_a_draw()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = PresenceTarget.Of(12, Herc(mission).Guid);
        // A 50% chance with no variable clauses writes one draw, which Single below insists on.
        Present(mission, herc, new PresenceRule([], ChanceClause.OfPercent(50)));
        var draw = ConditionEditing.Draws(mission.Source).Single();
        var conditions = mission.Conditions;
        // Bound 0 falls outside 1 to 32767 and is refused.
        Assert.StartsWith("A bound is 1 to 32767.", Run(conditions, () => conditions.RequestBound(draw, 0)));
        Assert.Null(Run(conditions, () => conditions.RequestCreateRange(draw)));
        // Creating the range selects it, so the new range's guid is read from the selection.
        var range = ((ConditionSelection)mission.Selection.Current!).Guid;
        // A range cannot be made from a range, only from a draw.
        Assert.Equal($"Condition {range} is not a draw.", Run(conditions, () => conditions.RequestCreateRange(range)));
        // Nothing refers to the new range, so deletion succeeds and IndexOf then finds nothing.
        Assert.Null(Run(conditions, () => conditions.RequestDelete(range)));
        Assert.Null(ConditionEditing.IndexOf(mission.Source, range));
    }

    [Fact]
    public void Present_when_moves_to_an_always_present_group()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = PresenceTarget.Of(12, Herc(mission).Guid);
        var group = mission.Source.Layout.Entries<MissionGroup164>().Last().Guid;
        // Without a rule the Herc is present always, so there is nothing to move.
        Assert.Equal("It is present always.", mission.Presence.WhyNoMoveToGroup(herc, group));
        var rule = new PresenceRule([new VariableClause(5, Equals, 1)], null);
        Present(mission, herc, rule);
        mission.Presence.RequestMoveToGroup(herc, group);
        mission.Presence.RunRequest();
        Assert.Null(mission.Presence.Failure);
        // After the move, the group at row 16 holds the Herc's rule and the Herc itself is back to
        // always present.
        Assert.Equal(rule, PresenceRules.Read(mission.Source, PresenceTarget.Of(16, group)).Rule);
        Assert.True(PresenceRules.Read(mission.Source, herc).Rule!.IsAlways);
    }

    [Fact]
    public void A_random_loadout_table_keeps_its_chances_within_100_and_one_option()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = Herc(mission);
        var tables = mission.TableEditor;
        Assert.Null(Run(tables, () => tables.RequestCreate(herc.Row, herc.Guid)));
        var table = RandomTableEditing.TableOf(mission.Source, herc.Row, herc.Guid)!.Value;
        var only = RandomTableEditing.Table(mission.Source, table)!.Options.Single().Range;
        // A new table has a single option, and removing it is refused.
        Assert.Equal("A random table keeps at least one option.", Run(tables, () => tables.RequestRemove(table, only)));
        // Adding the same range again gives the two options that the two chances below need.
        Assert.Null(Run(tables, () => tables.RequestAdd(table, only)));
        // 60 + 60 = 120, which passes 100 and is refused; 30 + 70 = 100 is accepted and read back
        // unchanged.
        Assert.Equal("The chances add up to more than 100%.", Run(tables, () => tables.RequestChances(table, [60m, 60m])));
        Assert.Null(Run(tables, () => tables.RequestChances(table, [30m, 70m])));
        Assert.Equal([30m, 70m], RandomTableEditing.Percents(RandomTableEditing.Table(mission.Source, table)!));
        // Deletion fails at first; after RequestFixed gives the Herc the single range, deleting
        // succeeds and IsTable is false.
        Assert.NotNull(Run(tables, () => tables.RequestDelete(table)));
        Assert.Null(Run(tables, () => tables.RequestFixed(herc.Row, herc.Guid, only)));
        Assert.Null(Run(tables, () => tables.RequestDelete(table)));
        Assert.False(RandomTableEditing.IsTable(mission.Source, table));
    }

    [Fact]
    public void A_squad_hercs_random_table_and_presence_are_not_set_here()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // The first MechRosterEntry144 in a new mission is a squad Herc, as both refusal texts
        // show.
        var squad = mission.Source.Layout.Entries<MechRosterEntry144>().First();
        Assert.Equal("A squad HERC's random table is not set here.", mission.TableEditor.WhyNoTables(12, squad.Guid));
        Assert.Equal("The squad is built from group 0's members, so its presence is not set here.",
            Present(mission, PresenceTarget.Of(12, squad.Guid), new PresenceRule([], ChanceClause.OfPercent(50))));
    }

    [Fact]
    public void The_picker_names_a_variable_a_trigger_adds_to()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var trigger = mission.Trigger();
        mission.Actions.Run(() => mission.Actions.RequestAddPair(trigger));
        // Sets the trigger's first action pair to a counter increment of variable 500; Run returns
        // the failure, which is null on success.
        Assert.Null(mission.Actions.Run(() => mission.Actions.RequestPair(trigger, 0, 500, ActionEditing.CounterIncrement)));
        var use = CampaignVariableUses.Of(mission.Source.Mission).Single(u => u.Variable == 500);
        // The picker describes the use by how many triggers add to the variable: here one.
        Assert.Equal("1 trigger adds to it", CampaignVariablePicker.Describe(use));
    }
}
