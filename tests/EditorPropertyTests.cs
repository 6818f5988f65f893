/*
 * Tests the editor's property edits on a fresh mission from EditorFixture: sides, fits, structure
 * types, starting conditions, radar, headings, object actions and deletion. Most edits take two
 * steps: a Request call records the change and RunRequest applies it. The test then reads the
 * result back from the mission's index or source, or reads the refusal from the editor's Failure
 * text. Several tests show that a refused request leaves the earlier value in place, and that the
 * player's squad (group 0, herc 0) is held fixed.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public class EditorPropertyTests
{
    [Fact]
    public void A_groups_team_is_set_and_undone_but_the_squads_is_left_alone()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // Set applies at once, with no RunRequest, and still goes onto the undo history, as the
        // Undo below shows.
        mission.Sides.Set(group, MissionSide.Human);
        Assert.Equal(MissionSide.Human, mission.Index.Group(group)!.Side);
        mission.History.Undo();
        // After Undo the group reads Cybrid again, the side the added herc's group had before the
        // Set.
        Assert.Equal(MissionSide.Cybrid, mission.Index.Group(group)!.Side);
        // Group 0 is the player's squad; this Set is ignored rather than thrown, and WhyFixed
        // gives the reason.
        mission.Sides.Set(0, MissionSide.Cybrid);
        Assert.Equal(MissionSide.Human, mission.Index.Group(0)!.Side);
        Assert.Equal("The editor leaves the player's squad's team alone.", mission.Sides.WhyFixed(0));
    }

    [Fact]
    public void A_new_chassis_comes_with_its_stock_fit_and_one_without_is_refused()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        // RequestChassis only queues the change; nothing moves until RunRequest.
        mission.Fitter.RequestChassis(herc, 1);
        mission.Fitter.RunRequest();
        var fit = mission.Fitter.Fit(herc, null)!.Value;
        Assert.Equal(1, fit.Chassis);
        // Changing the chassis replaces the weapons with that chassis's stock fit, so they match
        // StockFit(1) exactly.
        Assert.Equal(mission.Fitter.StockFit(1)!.Value.Weapons, fit.Weapons);
        mission.Fitter.RequestChassis(herc, 2);
        mission.Fitter.RunRequest();
        // The fixture's install has no stock fit for chassis 2, so the request is refused.
        Assert.Equal("The install has no stock fit for chassis 2.", mission.Fitter.Failure);
        // The refused change leaves the herc on chassis 1.
        Assert.Equal(1, mission.Fitter.Fit(herc, null)!.Value.Chassis);
    }

    [Fact]
    public void A_structures_type_is_changed()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var structure = mission.AddStructure();
        // The structure is keyed by 14 both here and in the ObjectKey lookup below, just as hercs
        // are keyed by 12.
        mission.Types.RequestType(14, structure, 1);
        mission.Types.RunRequest();
        Assert.Null(mission.Types.Failure);
        Assert.Equal(1, mission.Index.Plan.Object(new ObjectKey(14, structure))!.TypeIndex);
    }

    [Fact]
    public void A_mount_takes_a_weapon_with_its_guidance_and_a_launcher_another_guidance()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        mission.Fitter.RequestWeapon(herc, 2, 3);
        mission.Fitter.RunRequest();
        var fit = mission.Fitter.Fit(herc, null)!.Value;
        // Mount 2 now holds weapon 3, and its ammo slot takes the guidance ShellHangar.FitGuidance
        // gives for that weapon.
        Assert.Equal(3, fit.Weapons[2]);
        Assert.Equal(Brirator.Engine.Shell.ShellHangar.FitGuidance(3), fit.Ammo[2]);
        mission.Fitter.RequestWeapon(herc, 3, 19);
        mission.Fitter.RunRequest();
        // Weapon 19 gets no automatic guidance, so mount 3's ammo reads 0 until a guidance is set.
        Assert.Equal(0, mission.Fitter.Fit(herc, null)!.Value.Ammo[3]);
        mission.Fitter.RequestGuidance(herc, 3, 2);
        mission.Fitter.RunRequest();
        // RequestGuidance writes the chosen guidance, 2, into the same ammo slot.
        Assert.Equal(2, mission.Fitter.Fit(herc, null)!.Value.Ammo[3]);
        Assert.Equal("The install has no arming layout for this chassis, so its weapons are not changed here.",
            mission.Fitter.WhyNoWeapons(2, 0));
    }

    [Fact]
    public void A_saved_preset_is_applied_leaving_mounts_without_weapons_alone_and_overwritten_by_name()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc(1);
        var presets = new LoadoutPresets();
        // The name is saved with surrounding spaces; Find with "brawler" still matches, so lookup
        // ignores case and those spaces.
        presets.Save(1, " Brawler ", [new(0, 4, 5), new(4, 4, 5)]);
        var preset = presets.Find(1, "brawler")!;
        mission.Fitter.RequestLoadout(herc, [.. preset.Slots.Select(slot => (slot.Slot, slot.Weapon, slot.Ammo))]);
        mission.Fitter.RunRequest();
        var fit = mission.Fitter.Fit(herc, null)!.Value;
        Assert.Equal(4, fit.Weapons[0]);
        // Slot 4 is listed in the preset with weapon 4, yet stays -1: the preset skips a mount
        // that has no weapon on this chassis.
        Assert.Equal(-1, fit.Weapons[4]);
        presets.Save(1, "BRAWLER", [new(0, 3, 5)]);
        // Saving "BRAWLER" for chassis 1 replaces the " Brawler " preset instead of adding a
        // second, and the new spelling is kept.
        Assert.Equal("BRAWLER", Assert.Single(presets.For(1)).Name);
    }

    [Fact]
    public void Starting_condition_is_set_but_not_on_a_squad_herc()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        mission.StartingConditions.Request(new ObjectKey(12, herc), 40);
        mission.StartingConditions.RunRequest();
        Assert.Equal(40, StartingConditions.Current(mission.Source, 12, herc));
        // Herc 0 is in the player's squad, so its condition is refused and the text points to
        // player.mec.
        mission.StartingConditions.Request(new ObjectKey(12, 0), 40);
        mission.StartingConditions.RunRequest();
        Assert.Equal("A machine of the player's squad is built from player.mec, not its record.",
            mission.StartingConditions.Failure);
    }

    [Fact]
    public void Radar_is_turned_off_outside_a_fight_unless_a_random_table_turns_it_on()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        mission.RadarSettings.Request(herc, false);
        mission.RadarSettings.RunRequest();
        Assert.False(RadarSettings.Current(mission.Source, herc));
        // Radar goes back on before the table is made; otherwise the table would be created over a
        // herc whose radar is off.
        mission.RadarSettings.Request(herc, true);
        mission.RadarSettings.RunRequest();
        // RequestCreate(12, herc) gives the herc a random table, which from here on forces its
        // radar on.
        mission.TableEditor.RequestCreate(12, herc);
        mission.TableEditor.RunRequest();
        mission.RadarSettings.Request(herc, false);
        mission.RadarSettings.RunRequest();
        Assert.Equal("The random table it picks from turns its radar on, so it can't be turned off here.",
            mission.RadarSettings.Failure);
        Assert.True(RadarSettings.Current(mission.Source, herc));
    }

    [Fact]
    public void A_group_heading_wraps_to_a_turn_and_is_cleared_back_to_its_route()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = mission.GroupOf(mission.AddHerc());
        // 370 degrees wraps to one turn: 370 - 360 = 10.
        mission.Headings.Request(16, group, 370);
        mission.Headings.RunRequest();
        Assert.Equal((short)10, OwnHeadings.Degrees(mission.Source, 16, group));
        // Null clears the group's own heading, so Degrees reads null and the group takes its
        // heading from its route.
        mission.Headings.Request(16, group, null);
        mission.Headings.RunRequest();
        Assert.Null(OwnHeadings.Degrees(mission.Source, 16, group));
    }

    [Fact]
    public void A_group_with_no_first_order_keeps_its_own_heading()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // A group of a structure has no first order, so its own heading is the only heading it
        // has.
        var group = mission.GroupOf(mission.AddStructure(), 14);
        mission.Headings.Request(16, group, null);
        mission.Headings.RunRequest();
        Assert.Equal("It has no first order to take its heading from, and the mission crashes loading a group with neither.",
            mission.Headings.Failure);
        // The refused clear keeps the heading the group already had.
        Assert.NotNull(OwnHeadings.Degrees(mission.Source, 16, group));
    }

    [Fact]
    public void A_herc_activates_a_trigger_when_engaged_and_when_defeated_and_keeps_one_a_table_supplies()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        var trigger = mission.NewTrigger();
        mission.Actions.RequestObjectAction(new ObjectKey(12, herc), false, trigger);
        mission.Actions.RunRequest();
        // The false request fills the engagement slot and the true request fills the defeat slot;
        // both point at the same trigger.
        mission.Actions.RequestObjectAction(new ObjectKey(12, herc), true, trigger);
        mission.Actions.RunRequest();
        Assert.Equal(trigger, mission.Fitter.Record(herc)!.EngagementActionRef);
        Assert.Equal(trigger, mission.Fitter.Record(herc)!.DefeatActionRef);
        mission.TableEditor.RequestCreate(12, herc);
        mission.TableEditor.RunRequest();
        // -1 asks to clear the defeat action, which the table made above now supplies.
        mission.Actions.RequestObjectAction(new ObjectKey(12, herc), true, -1);
        mission.Actions.RunRequest();
        Assert.Equal("A random table supplies it, so it cannot be taken away.", mission.Actions.Failure);
        Assert.Equal(trigger, mission.Fitter.Record(herc)!.DefeatActionRef);
    }

    [Fact]
    public void Deleting_a_groups_last_herc_takes_the_group_with_it()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        var group = mission.GroupOf(herc);
        // Delete returns null on success; removing the group's only herc also removes the group
        // and the fitter's record.
        Assert.Null(mission.Deleter.Delete(mission.Index.ObjectOf(new ObjectKey(12, herc))!));
        Assert.Null(mission.Index.Group(group));
        Assert.Null(mission.Fitter.Record(herc));
    }

    [Fact]
    public void A_herc_a_win_condition_is_about_one_firing_a_trigger_or_a_squadmate_is_not_deleted()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var herc = mission.AddHerc();
        mission.Objectives.RequestCreate(new ObjectSelection(12, herc));
        mission.Objectives.RunRequest();
        var placed = mission.Index.ObjectOf(new ObjectKey(12, herc))!;
        // The objective made above is listed among the herc's blockers, so Delete refuses and
        // returns the message.
        Assert.NotEmpty(mission.Deleter.BlockersOf(placed).Object.Objectives);
        Assert.Equal("the mission references or needs it; its Properties view says what.", mission.Deleter.Delete(placed));
        Assert.NotNull(mission.Fitter.Record(herc));
        var firing = mission.AddHerc();
        var trigger = mission.NewTrigger();
        mission.Actions.RequestObjectAction(new ObjectKey(12, firing), true, trigger);
        mission.Actions.RunRequest();
        // A trigger set as the herc's defeat action shows up in OwnTriggers.
        Assert.Equal([trigger], mission.Deleter.BlockersOf(mission.Index.ObjectOf(new ObjectKey(12, firing))!).OwnTriggers);
        // Herc 0 belongs to the player's squad, so Fixed explains where squadmates are removed
        // instead.
        Assert.Equal("Squadmates are added and removed in the Player's squad view.",
            mission.Deleter.BlockersOf(mission.Index.ObjectOf(new ObjectKey(12, 0))!).Fixed);
    }
}
