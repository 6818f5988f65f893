/*
 * Tests how the mission file transformer writes and parses. Full builds a mission with a record in
 * every row, filled by Words so each field value is distinct. The tests then round-trip it, check
 * that MsnField word indices match Record's numbering, and check that non-mission bytes parse to
 * null. A file cut inside the last objective keeps its remaining bytes as a tail.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Msn;
using DorbeVia.Core.Io.Transform.Msn14;

public partial class MissionFileTests
{
    /// <summary>
    /// One shared transformer serves as the codec, and through Record(row, words) it builds typed
    /// records from raw words.
    /// </summary>
    private static readonly MissionFileTransformer Msn = new();

    // Each word numbered apart from every other, so a word read into the wrong field shows.
    private static short[] Words(int row, int count) =>
        Enumerable.Range(0, count).Select(i => (short)(row * 100 + i)).ToArray();

    /// <summary>
    /// Pairs fills all ten slots although PairCount is 1, so a strict round trip must keep the
    /// unused slots as well.
    /// </summary>
    private static MissionObjective58 Objective(short subject) => new()
    {
        ConditionRef = -1, Required = 1, SubjectKind = 1, SubjectRef = subject, TextRef = 4, PairCount = 1,
        Pairs = Enumerable.Range(0, 10).Select(i => new CounterPair { CounterRef = (short)i, Op = 6 }).ToArray(),
    };

    /// <summary>
    /// Each Record row matches its Words row; row 10 actions, for example, take 41 words numbered
    /// 1000 to 1040.
    /// </summary>
    private static MissionFile Full() => new()
    {
        Revision = 5,
        Conditions = [(MissionCondition14)Msn.Record(1, Words(1, 7))],
        SettingsPatches = [new MissionSettingsPatch { Data = Words(2, 41) }],
        MovieChoices = [(MovieChoice8)Msn.Record(3, Words(3, 4))],
        Texts = [new MissionText144 { ConditionRef = 7, ObjectiveLines = Words(4, 10), BriefingLines = Words(5, 30),
            IntelligenceLines = Words(6, 30), MovieRef = 3 }],
        DebriefBytes = [1, 2, 3, 4, 5],
        Points = [new MapPoint22 { GUID = 0, X = -1234567, Y = 70000, Z = 5 }],
        Headings = [(Heading10)Msn.Record(7, Words(7, 5))],
        WaypointGroups = [new WaypointGroup { GUID = 2, ConditionRef = -1, Waypoints = [0, 1, 0] }],
        TriggerAreas = [(TriggerArea12)Msn.Record(9, Words(9, 6))],
        Actions = [(MissionAction82)Msn.Record(10, Words(10, 41))],
        ActionTimers = [(ActionTimer30)Msn.Record(11, Words(11, 15))],
        Mechs = [(MechRosterEntry144)Msn.Record(12, Words(12, 72))],
        Flyers = [(FlyerRosterEntry102)Msn.Record(13, Words(13, 51))],
        Bases = [(BaseRosterEntry62)Msn.Record(14, Words(14, 31))],
        Orders = [(MissionOrder22)Msn.Record(15, Words(15, 11))],
        Groups = [(MissionGroup164)Msn.Record(16, Words(16, 82))],
        Objectives = [Objective(0), Objective(1)],
        Extensions = new MissionExtensions { BriratorOnly = true },
    };

    [Fact]
    public void EveryRowKeepsItsRecordsThroughWriteAndParse()
    {
        var mission = Full();
        var bytes = Msn.Write(mission);
        var parsed = Msn.Parse(bytes);
        Assert.Equivalent(mission, parsed, strict: true);
        Assert.Equal(bytes, Msn.Write(parsed));
    }

    [Fact]
    public void RecordNumbersItsWordsAsMsnFieldDoes()
    {
        MsnField[] fields = [MsnField.MechWeapon(3), MsnField.MechAmmo(9), MsnField.RosterAction(12, true),
            MsnField.StartingCondition(12), MsnField.MechRadar, MsnField.FlyerType, MsnField.RosterAction(13, true),
            MsnField.BasePosition, MsnField.StartingCondition(14), MsnField.OrderAction, MsnField.OrderSubjectKind,
            MsnField.GroupMember(19), MsnField.GroupOrder(0), MsnField.GroupSide, MsnField.GroupDeployment,
            MsnField.ActionCounterOp(9), MsnField.ActionMessage, MsnField.ActionTarget, MsnField.TimerFired(9)];
        foreach (var field in fields)
        {
            // 82 words covers the longest record, a group. A field at word 5 of row 12 must read
            // 1205.
            var words = Words(field.Row, 82);
            Assert.Equal(words[field.Word], field.Get(Msn.Record(field.Row, words)));
        }
    }

    [Fact]
    public void BytesThatAreNoMissionParseToNull()
    {
        var bytes = Msn.Write(Full());
        Assert.Null(Msn.Parse([]));
        // Both an empty array and arbitrary text are refused.
        Assert.Null(Msn.Parse("Not a mission file."u8.ToArray()));
        // Cut inside the groups, before the objectives begin.
        Assert.Null(Msn.Parse(bytes[..^200]));
    }

    [Fact]
    public void FileEndingInsideAnObjectiveKeepsTheRestAsTail()
    {
        var mission = Full();
        mission.Extensions = null;
        // Without extensions the last bytes belong to the second objective. Cutting 8 leaves 50 of
        // them, which parse keeps as the tail and writes back so the cut bytes reproduce exactly.
        var cut = Msn.Write(mission)[..^8];
        var parsed = Msn.Parse(cut);
        Assert.Single(parsed.Objectives);
        Assert.Equal(50, parsed.TruncatedRow17Tail!.Length);
        Assert.Null(parsed.Extensions);
        Assert.Equal(cut, Msn.Write(parsed));
    }
}
