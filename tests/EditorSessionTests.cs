/*
 * Checks the editor's session work: a new mission's saving state, save and reload through the
 * mission browser, undo against the saved state, the lint that holds a save, leaving with unsaved
 * changes, archive names, export folders, the embedded manual, the camera and settings.
 * MissionSaving wraps one EditorMission; OpenNew starts it dirty, Save clears Dirty and closes it,
 * and a refused save leaves it open. Loading goes through MissionOpener.Open and then
 * EditorMission.Open, and listings come from MissionBrowser.Merge.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public class EditorSessionTests
{
    private static MissionSaving Saving(EditorFixture fixture, EditorMission mission)
    {
        // The handoff folder under the install is passed as the saving's scratch folder; OpenNew
        // ties this saving to the mission, which is why it starts dirty.
        var saving = new MissionSaving(fixture.Install, () => fixture.Content, Path.Combine(fixture.Install, "handoff"));
        saving.OpenNew(mission);
        return saving;
    }

    /// <summary>Opens a mission by file name as File > Load does.</summary>
    private static EditorMission Load(EditorFixture fixture, string file)
    {
        var cache = Directory.CreateDirectory(Path.Combine(fixture.Install, "load")).FullName;
        // Open gives null on failure and puts the reason in failure, which is used as the
        // assertion's message.
        var script = MissionOpener.Open(fixture.Content, fixture.Install, file, cache, out var source, out var squad, out var failure);
        Assert.True(script != null, failure);
        return EditorMission.Open(fixture.Content, script, Path.GetFileNameWithoutExtension(file),
            ShellWorkingFiles.DataDirectory(fixture.Install), source, squad, () => fixture.Content, fixture.Cybrid, fixture.Zones);
    }

    /// <summary>
    /// The browser list merges three sources: missions found in the content, missions saved under
    /// the install, and included custom missions.
    /// </summary>
    private static IReadOnlyList<BrowsedMission> Browsable(EditorFixture fixture) => MissionBrowser.Merge(
        Brirator.Engine.Shell.MissionFileLaunch.List(fixture.Content), SavedMissions.List(fixture.Install), CustomMissions.IncludedNames());

    [Fact]
    public void A_new_mission_opens_with_the_players_herc_and_is_never_saved()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var saving = Saving(fixture, mission);
        Assert.Equal(MissionUnitKind.Herc, mission.Index.Planned(Assert.Single(mission.Index.Objects))!.Kind);
        Assert.True(mission.History.NeverSaved);
        Assert.True(saving.Dirty);
        // The asterisk in the title follows the Dirty flag passed in.
        Assert.Equal("BRIRATOR Mission Editor — TEST*, zone 1", mission.Title(saving.Dirty));
    }

    [Fact]
    public void A_saved_mission_is_listed_as_custom_and_loads_with_its_herc_where_it_was_put()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var group = EditorPlacementTests.Placed(mission, (m, x, y) => m.Hercs.Add(1, MissionSide.Cybrid, x, y));
        var placed = mission.Index.MembersOf(group)[0].Object.Position;
        var saving = Saving(fixture, mission);
        var saved = 0;
        saving.Saved += () => saved++;
        saving.Save();
        // One Saved event fires; afterwards the saving is clean and no longer open.
        Assert.Equal((1, false, false), (saved, saving.Dirty, saving.IsOpen));
        var listed = Assert.Single(MissionBrowser.Custom(Browsable(fixture)));
        Assert.Equal("TEST.MSN", listed.Label);
        var loaded = Load(fixture, listed.File);
        var herc = loaded.Index.Objects.Single(o => loaded.Index.GroupOf(o)!.Side == MissionSide.Cybrid);
        // Only X and Y are compared, so the Z of the reloaded HERC does not matter here.
        Assert.Equal((placed.X, placed.Y), (herc.Object.Position.X, herc.Object.Position.Y));
    }

    [Fact]
    public void Undo_takes_an_added_herc_out_and_redo_puts_it_back()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var saving = Saving(fixture, mission);
        // Saving first makes the saved state the baseline, so undoing the add returns to it and
        // Dirty goes back to false.
        saving.Save();
        var group = EditorPlacementTests.Placed(mission, (m, x, y) => m.Hercs.Add(1, MissionSide.Cybrid, x, y));
        var placed = mission.Index.MembersOf(group)[0].Object.Position;
        mission.History.Undo();
        Assert.Single(mission.Index.Objects);
        Assert.Single(mission.Source.Layout.Entries(12));
        // The add was the only history step, so after Undo nothing is left to undo and the add can
        // be redone.
        Assert.Equal((false, true, false), (mission.History.CanUndo, mission.History.CanRedo, saving.Dirty));
        mission.History.Redo();
        Assert.Equal(placed, Assert.Single(mission.Index.MembersOf(group)).Object.Position);
        Assert.True(saving.Dirty);
    }

    [Fact]
    public void The_check_before_saving_names_a_trigger_that_tests_nothing_and_holds_the_save()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        mission.Actions.RequestCreate();
        mission.Actions.RunRequest();
        var trigger = ((ActionSelection)mission.Selection.Current!).Guid;
        // Type 7 is set through the Actions panel, and the lint then finds nothing.
        mission.Actions.RequestType(trigger, 7);
        mission.Actions.RunRequest();
        Assert.Empty(new MissionLint(mission.Source, mission.Index, mission.Names.Types).Findings);
        // The target is cleared by writing the field directly inside Sync.Run and Source.Change,
        // without going through the Actions panel.
        mission.Sync.Run(() => mission.Source.Change(() => mission.Source.SetField(MsnField.ActionTarget, trigger, -1)));

        var finding = Assert.Single(new MissionLint(mission.Source, mission.Index, mission.Names.Types).Findings);
        Assert.Equal(new ActionSelection(trigger), finding.Target);
        // The finding points at the trigger's selection, and ProblemText turns it into a sentence
        // that names the trigger as "Trigger 1".
        Assert.Equal("Trigger 1 has no target chosen under \"Fires when\", so it tests nothing in the mission: choose one there.",
            ProblemText.Of(finding, mission.Names, mission.Index.Layout));
        var saving = Saving(fixture, mission);
        saving.Save();
        // With a lint finding, Save leaves the saving open and writes no saved TEST mission.
        Assert.True(saving.IsOpen);
        Assert.False(SavedMissions.Exists(fixture.Install, "TEST"));
    }

    [Fact]
    public void Unsaved_changes_are_asked_about_before_leaving_and_an_unchanged_mission_just_goes()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var saving = Saving(fixture, mission);
        var left = 0;
        // A dirty mission makes Leave return false without calling the callback, so nothing leaves
        // until the user answers.
        Assert.False(saving.Leave("quitting", () => left++));
        Assert.Equal((0, true), (left, saving.IsOpen));
        // This saving never had OpenNew called and only has Mission assigned, so it is not dirty
        // and Leave calls the callback at once.
        var clean = new MissionSaving(fixture.Install, () => fixture.Content, fixture.Install) { Mission = mission };
        Assert.True(clean.Leave("quitting", () => left++));
        Assert.Equal(1, left);
    }

    [Fact]
    public void A_name_the_archives_hold_is_refused_for_a_new_mission_and_saving_over_it_is_asked_first()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission("BASE1");
        Directory.CreateDirectory(Path.Combine(fixture.Install, "VOL", "MSN"));
        // The mission's own script bytes are written under VOL/MSN as BASE1.MSN, so the browser
        // lists an archived mission of that name.
        File.WriteAllBytes(Path.Combine(fixture.Install, "VOL", "MSN", "BASE1.MSN"), mission.Source.ScriptBytes);
        var saving = Saving(fixture, mission);
        Assert.Equal("The archives have a mission named BASE1; a new mission takes a name of its own.", saving.WhyNotNewName("BASE1"));
        Assert.Null(saving.WhyNotNewName("BASE2"));
        // Saving under the archived name is held: the saving stays open and no saved BASE1 is
        // written.
        saving.Save();
        Assert.True(saving.IsOpen);
        Assert.False(SavedMissions.Exists(fixture.Install, "BASE1"));
        Assert.Contains("BASE1.MSN", MissionBrowser.Archived(Browsable(fixture)).Select(m => m.Label));
    }

    [Fact]
    public void Saved_archived_and_included_missions_merge_into_one_list_by_name()
    {
        // Names match without regard to case. An archived name keeps its own spelling and gains
        // "(saved)" when also saved; MINE is both saved and included and shows as saved; OURS is
        // only included.
        var merged = MissionBrowser.Merge(["BASE1.MSN", "Base2.msn"], ["base2.MSN", "MINE.MSN"], ["OURS.MSN", "MINE.MSN"]);
        Assert.Equal(["BASE1.MSN", "Base2.msn (saved)", "MINE.MSN (saved)", "OURS.MSN (included)"], merged.Select(m => m.Label));
        // The custom list holds MINE and OURS but not Base2, so a saved name that the archives
        // also hold is not custom.
        Assert.Equal(["MINE.MSN", "OURS.MSN"], MissionBrowser.Custom(merged).Select(m => m.File));
        // Find matches "base2" against "Base2.msn" with the .msn extension left off, and with
        // another extension it finds nothing.
        Assert.Same(merged[1], MissionBrowser.Find(merged, "base2"));
        Assert.Null(MissionBrowser.Find(merged, "base2.txt"));
    }

    [Fact]
    public void Export_refuses_folders_it_must_not_write_and_writes_the_script_into_another()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var scratch = Path.Combine(fixture.Install, "handoff");
        // The folder checks run in order: blank, not a full path, the install's DATA folder (a
        // trailing slash still matches), then the scratch folder.
        string? Why(string folder) => HandoffExport.WhyNotFolder(folder, fixture.Install, scratch);
        Assert.Equal("Type a folder.", Why(" "));
        Assert.Equal("Type a full path, from the drive.", Why("out"));
        Assert.Equal("That is the install's own DATA folder, which holds the game's handoff. Choose another.",
            Why(ShellWorkingFiles.DataDirectory(fixture.Install) + "/"));
        Assert.Equal("That is the editor's own scratch folder. Choose another.", Why(scratch));

        var folder = Path.Combine(fixture.Install, "out");
        var written = HandoffExport.Write(folder, fixture.Install, scratch, mission.Source.ScriptBytes, mission.Source.MissionText,
            mission.PlayerSquad.PlayerMec(mission.Source.Generator), mission.OwnZone);
        // Write returns the written paths in the order script, text, then player MEC.
        Assert.Equal(["script.dat", "mission.str", "player.mec"], written.Select(Path.GetFileName));
        Assert.Equal(mission.Source.ScriptBytes, File.ReadAllBytes(Path.Combine(folder, "script.dat")));
    }

    [Fact]
    public void The_help_window_reads_the_manual_the_build_carries_with_a_contents_of_its_headings()
    {
        // The manual is an embedded resource of the editor assembly, so the test needs no file on
        // disk.
        using var resource = typeof(EditorMission).Assembly.GetManifestResourceStream("editor-manual.md")!;
        var manual = MarkdownDocument.Parse(new StreamReader(resource).ReadToEnd());
        Assert.Contains(manual.Headings, heading => heading is { Level: 2, Anchor: "looking-around" });
    }

    [Fact]
    public void Heading_anchors_drop_punctuation_and_number_repeats()
    {
        var document = MarkdownDocument.Parse("# Getting Started!\n\ntext\n\n## Getting started\n## Getting started");
        // Anchors are lower-cased, with punctuation dropped and spaces turned into hyphens.
        // Repeats get -1 and -2 whatever their level or capitals.
        Assert.Equal(["getting-started", "getting-started-1", "getting-started-2"], document.Headings.Select(h => h.Anchor));
    }

    [Fact]
    public void Top_down_looks_straight_down_framing_backs_off_to_fit_and_leaving_top_down_flies_on_from_where_it_was()
    {
        var camera = new EditorCamera();
        camera.ResetTo(new Brirator.Engine.Numerics.Vec3i(100, 200, 300), 0);
        camera.EnterTopDown(new System.Numerics.Vector3(5000, 4000, 0), 9000);
        var view = new Brirator.Engine.Render.Camera();
        camera.ApplyTo(view);
        // Entering top-down over (5000, 4000) at height 9000 puts the view there looking straight
        // down, with pitch -π/2.
        Assert.Equal((5000, 4000, 9000, -MathF.PI / 2), (view.Position.X, view.Position.Y, view.Position.Z, view.Pitch));
        camera.Frame(new(1000, 1000, 0), 500, MathF.PI / 3, 800);
        Assert.Equal(new System.Numerics.Vector3(1000, 1000, 800), camera.WorldPosition);
        // Framing in top-down moved the eye to (1000, 1000, 800), yet LeaveTopDown returns it to
        // (100, 200, 300), the place it had before top-down.
        camera.LeaveTopDown();
        Assert.Equal(new System.Numerics.Vector3(100, 200, 300), camera.WorldPosition);
        camera.Frame(new(1000, 1000, 0), 200, MathF.PI / 3, 800);
        // Out of top-down, framing a radius of 200 with a π/3 view puts the eye 400 from the
        // centre, twice the radius.
        Assert.Equal(400, System.Numerics.Vector3.Distance(camera.WorldPosition, new(1000, 1000, 0)), 0.01f);
    }

    [Fact]
    public void Editor_settings_come_back_as_saved_and_an_unreadable_file_gives_the_defaults()
    {
        using var fixture = new EditorFixture();
        var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at the fixture's install makes the settings file land under
        // install/Brirator; the finally block puts the old value back so other tests are not
        // affected.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fixture.Install);
        try
        {
            new EditorSettings { ShowGrid = true, WaitingGroups = WaitingGroupDisplay.Hidden, LastMission = "ALPHA.MSN" }.Save();
            var loaded = EditorSettings.Load();
            Assert.Equal((true, WaitingGroupDisplay.Hidden, "ALPHA.MSN"), (loaded.ShowGrid, loaded.WaitingGroups, loaded.LastMission));
            // A lone "{" is not readable JSON, so Load falls back to defaults, whose LastMission
            // is null.
            File.WriteAllText(Path.Combine(fixture.Install, "Brirator", "editor-settings.json"), "{");
            Assert.Null(EditorSettings.Load().LastMission);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }
    }
}
