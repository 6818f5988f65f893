/*
 * Tests mission-wide settings on new missions: objectives and their text lines, the 50-line text
 * limit, theater and night, the playable-in flag, the About details, objective lines and debrief
 * text. The Run helpers stage a request, run it and return the refusal text. Several tests undo
 * through mission.History and check that each value returns, in reverse order of the edits.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public class EditorMissionSettingsTests
{
    private static string? Run(ObjectiveEditor objectives, Action request)
    {
        request();
        objectives.RunRequest();
        return objectives.Failure;
    }

    private static string? Run(MissionTextEditor texts, Action request)
    {
        request();
        texts.RunRequest();
        return texts.Failure;
    }

    /// <summary>
    /// Selects the group that SquadRoster reads as the squad's from the mission source.
    /// </summary>
    private static GroupSelection SquadGroup(EditorMission mission) => new(SquadRoster.Squad(mission.Source));

    [Fact]
    public void A_win_condition_gets_three_text_lines_is_edited_and_deleted_with_its_text()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var objectives = mission.Objectives;
        int lines = mission.Texts.LineCount;
        // Creating an objective adds three text lines and selects the new record.
        Assert.Null(Run(objectives, () => objectives.RequestCreate(SquadGroup(mission))));
        var record = ((ObjectiveSelection)mission.Selection.Current!).Record;
        Assert.Equal(lines + 3, mission.Texts.LineCount);
        Assert.Null(Run(objectives, () => objectives.RequestText(record, 0, "Hold the line")));
        Assert.Equal("Hold the line", objectives.FailureLines(record)[0]);
        Assert.Equal("It has a failure text.", objectives.WhyNoGiveText(record));
        // Adding a pair fills one pair slot.
        Assert.Null(Run(objectives, () => objectives.RequestAddPair(record)));
        Assert.Equal(1, ObjectiveEditing.FilledPairs(ObjectiveEditing.Record(mission.Source, record)));
        // Deleting the objective also removes its three lines, and the record is then reported
        // missing.
        Assert.Null(Run(objectives, () => objectives.RequestDelete(record)));
        Assert.Equal(lines, mission.Texts.LineCount);
        Assert.Equal("That objective is not in the mission.", objectives.WhyFixed(record));
    }

    [Fact]
    public void A_win_condition_is_refused_when_its_three_lines_would_pass_50()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var texts = mission.Texts;
        // Briefing lines are added while allowed, then intel report lines, up to 48 lines. A
        // further 3 lines would make 51, past the 50 the simulator reads.
        while (texts.LineCount < 48)
            Assert.Null(Run(texts, () => texts.RequestAdd(texts.WhyNoAdd(MissionTextList.Briefing) is null
                ? MissionTextList.Briefing : MissionTextList.IntelReport)));
        Assert.Equal("The mission's text would run to 51 lines; the simulator reads only the first 50.",
            Run(mission.Objectives, () => mission.Objectives.RequestCreate(SquadGroup(mission))));
    }

    [Fact]
    public void A_flyer_is_no_subject_and_a_truncated_file_refuses_objective_edits()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var objectives = mission.Objectives;
        // Row 13 is a flyer, which is refused as a subject.
        Assert.Equal("A flyer is not offered as a subject: no retail objective asks about one.",
            objectives.WhyNoCreate(new ObjectSelection(13, 0)));
        Run(objectives, () => objectives.RequestCreate(SquadGroup(mission)));
        var record = ((ObjectiveSelection)mission.Selection.Current!).Record;
        // A non-empty truncated tail marks the file as ending inside its objectives. After that,
        // delete, create and the playable-in setting are all refused.
        mission.Source.Mission.TruncatedRow17Tail = [1, 2];
        Assert.Equal("The mission file ends inside its objectives.", Run(objectives, () => objectives.RequestDelete(record)));
        Assert.Equal("The mission file ends inside its objectives.", objectives.WhyNoCreate(SquadGroup(mission)));
        mission.PlayableIn.Request(true);
        mission.PlayableIn.RunRequest();
        Assert.Equal("The mission file ends inside its objectives.", mission.PlayableIn.Failure);
    }

    [Fact]
    public void Theater_and_night_are_written_to_the_header_and_undone()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var theater = mission.Theater;
        int was = theater.Theater;
        // The next theater wraps modulo TheaterNames.Count; with 3 names, theater 2 becomes 0.
        theater.RequestTheater((was + 1) % TheaterNames.Count);
        theater.RunRequest();
        Assert.Null(theater.Failure);
        Assert.Equal((was + 1) % TheaterNames.Count, theater.Theater);
        theater.RequestNight(true);
        theater.RunRequest();
        Assert.True(theater.Night);
        // Two undos reverse night first, then the theater.
        mission.History.Undo();
        mission.History.Undo();
        Assert.Equal(was, theater.Theater);
        Assert.False(theater.Night);
    }

    [Fact]
    public void Playable_in_brirator_only_is_set_and_undone()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        mission.PlayableIn.Request(true);
        mission.PlayableIn.RunRequest();
        Assert.True(mission.PlayableIn.BriratorOnly);
        mission.History.Undo();
        Assert.False(mission.PlayableIn.BriratorOnly);
    }

    [Fact]
    public void About_the_mission_is_an_undoable_edit()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // Only Author and Version change from Blank; one undo restores Blank entirely.
        mission.About.Request(MissionAbout.Blank with { Author = "Ann", Version = 2 });
        mission.About.RunRequest();
        Assert.Equal("Ann", mission.About.About.Author);
        mission.History.Undo();
        Assert.Equal(MissionAbout.Blank, mission.About.About);
    }

    [Fact]
    public void Objective_lines_are_added_edited_moved_and_stop_at_ten()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var texts = mission.Texts;
        var list = MissionTextList.Objectives;
        while (texts.WhyNoAdd(list) is null) Assert.Null(Run(texts, () => texts.RequestAdd(list)));
        Assert.Equal("All 10 slots are filled.", texts.WhyNoAdd(list));
        Assert.Equal(10, texts.Lines(list).Count);
        Assert.Null(Run(texts, () => texts.RequestText(list, 0, "First")));
        Assert.Null(Run(texts, () => texts.RequestMove(list, 0, 1)));
        Assert.Equal("First", texts.Lines(list)[1].Text);
        Assert.Null(Run(texts, () => texts.RequestRemove(list, 1)));
        Assert.DoesNotContain(texts.Lines(list), line => line.Text == "First");
    }

    [Fact]
    public void A_mission_with_no_debrief_refuses_debrief_text()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        // A new mission has no debrief, so the text is refused whatever line is given.
        mission.Debrief.RequestText(new DebriefLine(0, 0), -1, "Well done");
        mission.Debrief.RunRequest();
        Assert.Equal("The mission has no debrief.", mission.Debrief.Failure);
    }
}
