/*
 * Turns a mission file's bytes into a MissionFile and back. Parse reads the revision, then rows 1
 * to 16 through MsnRows, which gives each row's array on the file. It uses Take to pull words and
 * FromWords to map them to a record's fields. Then it reads objectives until the rest of the bytes
 * is a whole extensions member or too short for an objective. The field _left holds the unread
 * byte count; each Parse sets it and every read checks it, so a short file gives null. Write walks
 * the same rows with ToWords, and Record and Words expose that mapping for single records.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Io.Transform.Msn;

/// <summary>
/// Reads and writes a mission file: its revision (an int), then rows 1 to 16, each a word giving
/// its count and then its records, then row 17's objectives up to the end of the file. Row 5
/// counts bytes, and a route (row 8) is five words and the waypoints its word 4 counts. What
/// follows the last whole objective is the BRIRATOR member where it spans all of it, or else a
/// truncated objective.
/// </summary>
public class MissionFileTransformer : ByteTransformer<MissionFile>
{
    private const int ObjectiveRow = 17;
    private const int DebriefRow = 5;
    private const int RouteRow = 8;
    /// <summary>
    /// The words before a route's waypoints; Parse reads these first so that word 4 can tell it how
    /// many waypoints to take.
    /// </summary>
    private const int RouteHead = 5;

    /// <summary>The words of one record of each row; a route's are its head.</summary>
    private static readonly int[] Size = [0, 7, MissionSettingsPatch.Words, 4, 72, 0, 11, 5, RouteHead, 6, 41, 15, 72, 51, 31, 11, 82, 29];

    /// <summary>The bytes not yet read.</summary>
    private int _left;

    /// <summary>Null where the bytes end too soon for a row or a count is negative.</summary>
    public override MissionFile? Parse(byte[] inputArray)
    {
        // Sets the read position to 0. _left then counts the bytes after the 4-byte revision, and
        // Take and the debrief loop keep it in step with that position.
        SetBytes(inputArray);
        _left = inputArray.Length - 4;
        // Fewer than 4 bytes gives null before IndexIntLE could read past the end.
        if (_left < 0) return null;
        var file = new MissionFile { Revision = IndexIntLE() };
        for (var row = 1; row < ObjectiveRow; row++)
        {
            // When under 2 bytes remain, Take returns null, which becomes -1 so that the check
            // below returns null. A count word of 0x8000 or more reads negative and is refused the
            // same way.
            var count = Take(1)?[0] ?? -1;
            if (count < 0) return null;
            if (row == DebriefRow)
            {
                // Row 5 counts bytes, not words, and they are checked against _left before any is
                // read: a count of 10 with 6 bytes left makes _left -4, and Parse returns null.
                if ((_left -= count) < 0) return null;
                file.DebriefBytes = new byte[count];
                for (var i = 0; i < count; i++) file.DebriefBytes[i] = IndexByte();
                continue;
            }
            // The array MsnRows gives for this row on the new file only lends its element type.
            // The new array therefore holds that row's record class, and MsnRows.Set can take it.
            var records = Array.CreateInstance(MsnRows.Get(file, row).GetType().GetElementType()!, count);
            for (var i = 0; i < count; i++)
            {
                // Size[row] words of one record; for a route, only its 5 head words.
                var words = Take(Size[row]);
                // A route's word 4 counts its waypoints, which are appended so that FromWords can
                // slice them from word 5. A head whose word 4 is 3 gives 8 words and three
                // waypoints. A negative count or too few bytes gives null.
                if (row == RouteRow && words is not null) words = Take(words[4]) is { } points ? [.. words, .. points] : null;
                if (words is null) return null;
                records.SetValue(FromWords(row, words), i);
            }
            MsnRows.Set(file, row, records);
        }
        var objectives = new List<MissionObjective58>();
        // Objectives carry no count word, so reading goes on until no bytes are left or one of the
        // breaks below is reached.
        while (_left > 0)
        {
            // inputArray.Length - _left is the current read position, since _left shrinks with
            // every read.
            var rest = inputArray.AsSpan(inputArray.Length - _left);
            // The extensions member is taken only when its read claims exactly every byte left; a
            // match of any other length is read as objectives instead.
            if (MissionExtensions.Read(rest, out var length) is { } extensions && length == _left)
            {
                file.Extensions = extensions;
                break;
            }
            // Fewer than 58 bytes cannot hold an objective, so they are kept raw and Write puts
            // them back unchanged.
            if (_left < Size[ObjectiveRow] * 2)
            {
                file.TruncatedRow17Tail = rest.ToArray();
                break;
            }
            // At least 58 bytes remain here, so Take cannot return null.
            objectives.Add((MissionObjective58)FromWords(ObjectiveRow, Take(Size[ObjectiveRow])!));
        }
        file.Objectives = [.. objectives];
        return file;
    }

    /// <summary>
    /// Writes the revision and rows 1 to 17 in Parse's order, then at most one of the truncated
    /// tail or the extensions.
    /// </summary>
    public override byte[] Write(MissionFile source)
    {
        using var stream = new MemoryStream();
        stream.Write(WriteIntLE(source.Revision));
        for (var row = 1; row <= ObjectiveRow; row++)
        {
            var records = MsnRows.Get(source, row);
            // Row 17 has no count word, since Parse reads objectives to the end. A row with more
            // than 32767 records casts to a negative count, which Parse then refuses.
            if (row != ObjectiveRow) stream.Write(WriteShortLE((short)records.Length));
            // A row held as bytes, as Parse stores row 5's debrief, goes out raw; every other row
            // goes word by word through ToWords.
            if (records is byte[] bytes) stream.Write(bytes);
            else foreach (var record in records) foreach (var word in ToWords(record!)) stream.Write(WriteShortLE(word));
        }
        // A truncated objective leaves no place for the member after it.
        if (source.TruncatedRow17Tail is { } tail) stream.Write(tail);
        else if (source.Extensions is { Any: true } extensions) stream.Write(extensions.Write());
        return stream.ToArray();
    }

    /// <summary>The record of <paramref name="row"/> that <paramref name="values"/> make, numbered from the GUID.</summary>
    public MapObject Record(int row, short[] values) => (MapObject)FromWords(row, values);

    /// <summary>The record's words as the file holds them.</summary>
    public short[] Words(MapObject fields) => ToWords(fields);

    /// <summary>The next <paramref name="count"/> words, or null where fewer are left.</summary>
    private short[]? Take(int count)
    {
        // The count is subtracted before reading, so a short buffer gives null and never reaches
        // IndexShortLEArray. _left stays lowered, but Parse returns null at once in that case.
        if (count < 0 || (_left -= count * 2) < 0) return null;
        return IndexShortLEArray(count);
    }

    /// <summary>
    /// Maps a record's words to fields by position, word 0 first. Rows 1 to 16 start with the GUID,
    /// while row 17 starts at the condition. A point's X, Y and Z each join two words through Int.
    /// Row 5 and any row outside 1 to 17 throw.
    /// </summary>
    private static object FromWords(int row, short[] w) => row switch
    {
        1 => new MissionCondition14 { GUID = w[0], ConditionRef = w[1], Type = w[2], FlagIndexOrRangeLower = w[3],
            OperatorOrRangeUpperOrResult = w[4], ComparisonOperand = w[5], LatestDraw = w[6] },
        2 => new MissionSettingsPatch { Data = [.. w] },
        3 => new MovieChoice8 { GUID = w[0], ConditionRef = w[1], CompoundConditionPartner = w[2], Value = w[3] },
        4 => new MissionText144 { ConditionRef = w[0], ObjectiveLines = w[1..11], BriefingLines = w[11..41],
            IntelligenceLines = w[41..71], MovieRef = w[71] },
        6 => new MapPoint22 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], Unk06 = w[3], SumFlag = w[4],
            X = Int(w, 5), Y = Int(w, 7), Z = Int(w, 9) },
        7 => new Heading10 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], Unk06 = w[3], Degrees = w[4] },
        8 => new WaypointGroup { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], Unk06 = w[3], Waypoints = w[5..] },
        9 => new TriggerArea12 { GUID = w[0], ConditionRef = w[1], Unk04 = w[2], Shape = w[3], PointRef = w[4],
            SecondPointOrRadius = w[5] },
        10 => new MissionAction82 { GUID = w[0], ConditionRef = w[1], Unk04 = w[2], Type = w[3], Verb = w[4],
            AreaRefs = w[5..13], Unk1A = w[13], CounterPairs = w[14..34], TextRefs = w[34..39], MessageId = w[39],
            TargetRef = w[40] },
        11 => new ActionTimer30 { GUID = w[0], ConditionRef = w[1], Unk04 = w[2], PrimaryActionRef = w[3], Delay = w[4],
            SequenceRefs = w[5..15] },
        12 => new MechRosterEntry144 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2],
            CompoundConditionPartner = w[3], AiRadarActive = w[4], AiCruiseSpeed = w[5], DeadZone = w[6..24],
            TypeIndex = w[24], WeaponRefs = w[25..35], PositionRef = w[35], HeadingRef = w[36], PairCount = w[37],
            OutOfActionReport = w[38..58], WeaponSecondary = w[58..68], Constant2 = w[68], EngagementActionRef = w[69],
            DefeatActionRef = w[70], StartingCondition = w[71] },
        13 => new FlyerRosterEntry102 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], Unk06 = w[3],
            FlagSpan = w[4..24], PositionRef = w[24], HeadingRef = w[25], TypeIndex = w[26], PairCount = w[27],
            OutOfActionReport = w[28..48], EngagementActionRef = w[48], DefeatActionRef = w[49], UnkVal_100 = w[50] },
        14 => new BaseRosterEntry62 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], Unk06 = w[3],
            TypeIndex = w[4], PositionRef = w[5], HeadingRef = w[6], PairCount = w[7], OutOfActionReport = w[8..28],
            EngagementActionRef = w[28], DefeatActionRef = w[29], StartingCondition = w[30] },
        15 => new MissionOrder22 { GUID = w[0], ConditionRef = w[1], RandomTableKey = w[2], CompoundConditionPartner = w[3],
            Verb = w[4], FormationId = w[5], PointRef = w[6], RouteRef = w[7], SubjectKind = w[8], SubjectRef = w[9],
            ActionRef = w[10] },
        16 => new MissionGroup164 { GUID = w[0], ConditionRef = w[1], CompoundConditionPartner = w[2], PaintsGround = w[3],
            NearConstant = w[4], DeadZone = w[5..23], MemberKind = w[23], FormationId = w[24], PositionRef = w[25],
            HeadingRef = w[26], RouteRef = w[27], MemberRefs = w[28..48], OrderRefs = w[48..58], Side = w[58],
            DeploymentActionRef = w[59], PairCount = w[60], OutOfActionReport = w[61..81], MapShown = w[81] },
        17 => new MissionObjective58 { ConditionRef = w[0], Required = w[1], ConditionCode = w[2], SubjectKind = w[3],
            SubjectRef = w[4], PointRef = w[5], RouteRef = w[6], TextRef = w[7], PairCount = w[8],
            Pairs = Enumerable.Range(0, 10).Select(i => new CounterPair { CounterRef = w[9 + i * 2], Op = w[10 + i * 2] }).ToArray() },
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 1 to 17 but 5 hold records."),
    };

    /// <summary>
    /// The inverse of FromWords, field for field. A route's count word is written from
    /// Waypoints.Length, so it always matches the waypoints that follow. An objective's ten pairs
    /// flatten to twenty words. Arrays go out at whatever length they hold.
    /// </summary>
    private static short[] ToWords(object record) => record switch
    {
        MissionCondition14 c => [c.GUID, c.ConditionRef, c.Type, c.FlagIndexOrRangeLower, c.OperatorOrRangeUpperOrResult,
            c.ComparisonOperand, c.LatestDraw],
        MissionSettingsPatch p => [.. p.Data],
        MovieChoice8 m => [m.GUID, m.ConditionRef, m.CompoundConditionPartner, m.Value],
        MissionText144 t => [t.ConditionRef, .. t.ObjectiveLines, .. t.BriefingLines, .. t.IntelligenceLines, t.MovieRef],
        MapPoint22 p => [p.GUID, p.ConditionRef, p.RandomTableKey, p.Unk06, p.SumFlag, .. Halves(p.X), .. Halves(p.Y), .. Halves(p.Z)],
        Heading10 h => [h.GUID, h.ConditionRef, h.RandomTableKey, h.Unk06, h.Degrees],
        WaypointGroup g => [g.GUID, g.ConditionRef, g.RandomTableKey, g.Unk06, (short)g.Waypoints.Length, .. g.Waypoints],
        TriggerArea12 a => [a.GUID, a.ConditionRef, a.Unk04, a.Shape, a.PointRef, a.SecondPointOrRadius],
        MissionAction82 a => [a.GUID, a.ConditionRef, a.Unk04, a.Type, a.Verb, .. a.AreaRefs, a.Unk1A, .. a.CounterPairs,
            .. a.TextRefs, a.MessageId, a.TargetRef],
        ActionTimer30 t => [t.GUID, t.ConditionRef, t.Unk04, t.PrimaryActionRef, t.Delay, .. t.SequenceRefs],
        MechRosterEntry144 m => [m.GUID, m.ConditionRef, m.RandomTableKey, m.CompoundConditionPartner, m.AiRadarActive,
            m.AiCruiseSpeed, .. m.DeadZone, m.TypeIndex, .. m.WeaponRefs, m.PositionRef, m.HeadingRef, m.PairCount,
            .. m.OutOfActionReport, .. m.WeaponSecondary, m.Constant2, m.EngagementActionRef, m.DefeatActionRef,
            m.StartingCondition],
        FlyerRosterEntry102 f => [f.GUID, f.ConditionRef, f.RandomTableKey, f.Unk06, .. f.FlagSpan, f.PositionRef,
            f.HeadingRef, f.TypeIndex, f.PairCount, .. f.OutOfActionReport, f.EngagementActionRef, f.DefeatActionRef,
            f.UnkVal_100],
        BaseRosterEntry62 b => [b.GUID, b.ConditionRef, b.RandomTableKey, b.Unk06, b.TypeIndex, b.PositionRef, b.HeadingRef,
            b.PairCount, .. b.OutOfActionReport, b.EngagementActionRef, b.DefeatActionRef, b.StartingCondition],
        MissionOrder22 o => [o.GUID, o.ConditionRef, o.RandomTableKey, o.CompoundConditionPartner, o.Verb, o.FormationId,
            o.PointRef, o.RouteRef, o.SubjectKind, o.SubjectRef, o.ActionRef],
        MissionGroup164 g => [g.GUID, g.ConditionRef, g.CompoundConditionPartner, g.PaintsGround, g.NearConstant,
            .. g.DeadZone, g.MemberKind, g.FormationId, g.PositionRef, g.HeadingRef, g.RouteRef, .. g.MemberRefs,
            .. g.OrderRefs, g.Side, g.DeploymentActionRef, g.PairCount, .. g.OutOfActionReport, g.MapShown],
        MissionObjective58 o => [o.ConditionRef, o.Required, o.ConditionCode, o.SubjectKind, o.SubjectRef, o.PointRef,
            o.RouteRef, o.TextRef, o.PairCount, .. o.Pairs.SelectMany(pair => new[] { pair.CounterRef, pair.Op })],
        _ => throw new ArgumentException($"A {record.GetType().Name} is no record of a mission file.", nameof(record)),
    };

    /// <summary>An int takes two words, the low one first.</summary>
    private static int Int(short[] w, int at) => (ushort)w[at] | w[at + 1] << 16;

    /// <summary>
    /// Splits an int into its low and high words, the order Int joins them in. 70000 gives 4464 and
    /// 1, and Int returns (ushort)4464 | 1 &lt;&lt; 16 = 70000; -1 gives -1 and -1, which Int joins
    /// back to -1.
    /// </summary>
    private static short[] Halves(int value) => [(short)value, (short)(value >> 16)];
}
