/*
 * Tests mission generation and the editing document. MissionDocument pairs a built mission and its
 * text with a MissionGeneration that has zeroed flags, empty slots and a roll of 0, so its
 * script.dat output is predictable. Tests compare that output with the mission and check that
 * failing conditions drop records. They also check that undo and redo keep the mission and script
 * in step, that the mission check finds a missing target, and that bundles round-trip.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using DorbeVia.Core.Io.Transform.Msn14;

namespace Tests;

public class MissionGenerationTests
{
    private static MissionDocument NewDocument()
    {
        var (mission, text) = NewMission.Build(1, 2, false, 2000000, 2000000);
        // 1000 zeroed flags, ten null slots and a roller that always returns 0, so every
        // generation run gives the same result.
        return new MissionDocument(mission, text, new MissionGeneration(new short[1000], new short?[10], () => _ => 0));
    }

    [Fact]
    public void A_new_mission_generates_a_script_dat_with_its_points_groups_and_objectives()
    {
        var document = NewDocument();
        var script = new ScriptDatTransformer().Parse(document.ScriptBytes);

        Assert.Equal(document.Mission.Points.Select(p => (p.X, p.Y, p.Z)), script.Coordinates.Select(c => (c.X, c.Y, c.Z)));
        var codec = new MissionFileTransformer();
        // A script group carries its mission group's words minus the first three.
        Assert.Equal(codec.Words(document.Mission.Groups[0])[3..], Assert.Single(script.Groups).Words);
        Assert.Equal(new short[] { 1, 0, 1, 0 }, Assert.Single(script.Objectives).Words[..4]);
        // Matches the zone 2 passed to Build.
        Assert.Equal((short)2, script.ZoneIndex);
    }

    [Fact]
    public void Generation_leaves_out_a_record_whose_condition_fails_and_copies_what_a_table_picks()
    {
        var (mission, _) = NewMission.Build(1, 2, false, 2000000, 2000000);
        // Flag 8 > 0 fails on clear flags; table 1 (key 5) rolls 0 of 2, which its range 2 (0 to 0) takes.
        mission.Conditions =
        [
            new MissionCondition14 { GUID = 0, ConditionRef = -1, Type = 0, FlagIndexOrRangeLower = 8,
                OperatorOrRangeUpperOrResult = TriggerConditions.GreaterThan },
            new MissionCondition14 { GUID = 1, ConditionRef = -1, Type = 3, FlagIndexOrRangeLower = 5, ComparisonOperand = 2 },
            new MissionCondition14 { GUID = 2, ConditionRef = 1, Type = 2 },
        ];
        mission.Points[0].ConditionRef = 0;
        mission.Points = [.. mission.Points,
            new MapPoint22 { GUID = -1, ConditionRef = 2, RandomTableKey = -1, X = 7, Y = 8, Z = 9 },
            new MapPoint22 { GUID = 6, ConditionRef = -1, RandomTableKey = 5 }];

        var generator = new MissionGeneration(new short[1000], new short?[10], () => _ => 0)
            .Run(new MissionFileTransformer().Write(mission), null!);
        var script = new ScriptDatTransformer().Parse(generator.WriteScriptDat());

        // The first point is dropped because condition 0 fails. The rest follow in order, then one
        // extra (7, 8, 9) entry from the table's pick.
        Assert.Equal(mission.Points[1..6].Select(p => (p.X, p.Y, p.Z)).Append((7, 8, 9)),
            script.Coordinates.Select(c => (c.X, c.Y, c.Z)));
    }

    [Fact]
    public void Undo_and_redo_put_an_edit_back_and_again()
    {
        var document = NewDocument();
        var point = document.Mission.Points[1];
        var before = (point.X, point.Y, point.Z);
        // Change records the edit so that Undo and Redo can replay it; both the mission point and
        // the script coordinate are checked each way.
        var edit = document.Change(() => document.SetPoint(1, 10, 20, 30));

        document.Undo(edit);
        point = document.Mission.Points[1];
        Assert.Equal(before, (point.X, point.Y, point.Z));
        Assert.Equal(before.X, document.Script.Coordinates[1].X);
        document.Redo(edit);
        point = document.Mission.Points[1];
        Assert.Equal((10, 20, 30), (point.X, point.Y, point.Z));
        Assert.Equal(10, document.Script.Coordinates[1].X);
    }

    [Fact]
    public void The_check_reports_a_trigger_with_no_target()
    {
        var document = NewDocument();
        ActionEditing.Create(document, -1, out var trigger);
        ActionEditing.SetType(document, trigger, 7);
        // Type 7 takes a target. Clearing it to -1 leaves the trigger without one, which
        // MissionCheck reports against row 10.
        document.SetField(MsnField.ActionTarget, trigger, -1);

        var findings = MissionCheck.Run(document.Layout, document.Mission);

        Assert.Contains(findings, f => f.Kind == MissionCheckKind.MissingTarget && f.Row == 10);
    }

    [Fact]
    public void A_bundle_gives_back_its_mission_text_and_about()
    {
        var about = new MissionAbout("Ann", "A walk", "2026-12-14", 2);
        var bytes = MissionBundle.Write("WALK", [1, 2, 3], new Dictionary<string, byte[]> { [".ENG"] = [4, 5] }, about, null);

        var bundle = MissionBundle.Read(bytes, [".ENG"], out var failure);

        Assert.Null(failure);
        Assert.Equal(("WALK", about), (bundle!.Name, bundle.About));
        Assert.Equal([1, 2, 3], bundle.Msn);
        // The text is found under ".eng" although it was written as ".ENG", so the extension
        // lookup ignores case.
        Assert.Equal([4, 5], bundle.Text(".eng"));
    }

    [Fact]
    public void A_bundle_with_no_mission_is_refused()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes the zip
        // before ToArray reads it.
        using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
            zip.CreateEntry("WALK.ENG");

        Assert.Null(MissionBundle.Read(stream.ToArray(), [".ENG"], out var failure));
        Assert.Equal("The bundle holds no .MSN file.", failure);
    }
}
