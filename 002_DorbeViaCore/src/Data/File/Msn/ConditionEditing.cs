using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Reads and edits the mission's conditions: flag tests, draws, ranges and random tables.
/// </summary>
public static class ConditionEditing
{
    private const int Row = MsnRecordId.Conditions;

    /// <summary>The length of a debrief record.</summary>
    private const int DebriefRecordLength = 64;

    public const short FlagTest = 0;
    public const short Draw = 1;
    public const short Range = 2;
    public const short RandomTable = 3;

    /// <summary>The number of flags: 0 to 999.</summary>
    public const int Flags = 0x3E8;

    /// <summary>The flag a new flag test reads.</summary>
    public const short NewFlag = 8;

    /// <summary>
    /// A new flag test thus reads "flag 8 &gt; 0", and a new range "0 to 9".
    /// </summary>
    public const short NewOperator = TriggerConditions.GreaterThan;
    public const short NewValue = 0;
    public const short NewBound = 11;
    public const short NewLow = 0;
    public const short NewHigh = 9;

    /// <summary>The largest bound a draw can hold.</summary>
    public const short MaxBound = 32767;

    /// <summary>
    /// Returned by WhyFixed and thrown by Record for a missing GUID.
    /// </summary>
    private const string Gone = "Not found.";

    /// <summary>The conditions, in the order they are read.</summary>
    public static MissionCondition14[] Records(MissionDocument document) { return document.Mission.Conditions ?? []; }

    /// <summary>
    /// The position the condition with this <paramref name="guid"/> is at,
    /// or null where the mission has none.
    /// </summary>
    public static int? IndexOf(MissionDocument document, short guid)
    {
        // None never matches, even when a record carries it. FindIndex gives the first match, so a
        // duplicated GUID resolves to its first position.
        int index = guid == TriggerReferences.None
            ? -1
            : Array.FindIndex(Records(document), record => record.GUID == guid);
        return index < 0 ? null : index;
    }

    /// <summary>Throws if <paramref name="guid"/> is not in the mission rather than returning null.</summary>
    public static MissionCondition14 Record(MissionDocument document, short guid)
    {
        int? index = IndexOf(document, guid);
        return Records(document)[index ?? throw new InvalidOperationException(Gone)];
    }

    /// <summary>
    /// The condition <paramref name="guid"/> is under, or null where it is
    /// under none.
    /// </summary>
    /// <remarks>
    /// The first record before it in the list that carries the GUID it requires.
    /// </remarks>
    public static MissionCondition14? ParentOf(MissionDocument document, short guid)
    {
        MissionCondition14 record = Record(document, guid);
        int index = IndexOf(document, guid).Value; // Record's throw above is the None and the missing.
        MissionCondition14[] conditions = Records(document);
        // Only positions above are searched, since conditions are read in order. With duplicates,
        // the earliest match wins.
        for (int above = 0; above < index; above++)
            if (conditions[above].GUID == record.ConditionRef)
                return conditions[above];
        return null;
    }

    /// <summary>The GUIDs at the positions before <paramref name="guid"/>, each once.</summary>
    public static IReadOnlyList<short> Earlier(MissionDocument document, short guid)
        => Records(document).Take(IndexOf(document, guid).GetValueOrDefault()).Select(record => record.GUID)
            .Where(other => other != TriggerReferences.None).Distinct().ToList();

    /// <summary>
    /// The draws, each once, in the order they are first read.
    /// </summary>
    /// <remarks>
    /// What a range may point at.
    /// </remarks>
    public static IReadOnlyList<short> Draws(MissionDocument document)
        => Records(document).Where(record => record.Type == TriggerConditions.Draw && record.GUID != TriggerReferences.None)
            .Select(record => record.GUID).Distinct().ToList();

    /// <summary>
    /// The symbol for <paramref name="op"/>, or null for a value that is none
    /// of the operators, which a flag test reads as never holding.
    /// </summary>
    public static string OperatorText(short op) => op switch
    {
        TriggerConditions.EqualTo => "=",
        TriggerConditions.NotEqualTo => "!=",
        TriggerConditions.LessThan => "<",
        TriggerConditions.LessThanOrEqual => "<=",
        TriggerConditions.GreaterThan => ">",
        TriggerConditions.GreaterThanOrEqual => ">=",
        _ => null
    };

    /// <summary>The condition with this <paramref name="guid"/>, in words, or null where the mission has none.</summary>
    public static string Describe(MissionFile mission, short guid)
    {
        // Unlike IndexOf, None is looked up like any other GUID. With duplicates, the first is
        // described.
        MissionCondition14? record = (mission.Conditions ?? []).FirstOrDefault(record => record.GUID == guid);
        return record is null ? null : Describe(mission, record);
    }

    /// <summary>The record, in words, followed by the condition it requires.</summary>
    /// <remarks>
    /// A range's reference is its target, which its own text already names,
    /// so a range takes no suffix.
    /// </remarks>
    public static string Describe(MissionFile mission, MissionCondition14 record)
    {
        // E.g. "flag 8 > 0", "flag 8, operator 5 (never holds)" or "draw below 11", each followed
        // by " if condition 3" where one is required.
        string text = record.Type switch
        {
            TriggerConditions.FlagTest => OperatorText(record.OperatorOrRangeUpperOrResult) is { } op
                ? $"flag {record.FlagIndexOrRangeLower} {op} {record.ComparisonOperand}"
                : $"flag {record.FlagIndexOrRangeLower}, operator {record.OperatorOrRangeUpperOrResult} (never holds)",
            TriggerConditions.Draw => $"draw below {record.FlagIndexOrRangeLower}",
            TriggerConditions.Range => DescribeRange(mission, record),
            TriggerConditions.RandomTable => $"random table {record.FlagIndexOrRangeLower} below {record.ComparisonOperand}",
            _ => $"type {record.Type} (never holds)",
        };
        return record.Type != TriggerConditions.Range && record.ConditionRef != TriggerReferences.None
            ? text + $" if condition {record.ConditionRef}" : text;
    }

    private static string DescribeRange(MissionFile mission, MissionCondition14 record)
    {
        MissionCondition14[] rows = mission.Conditions ?? [];
        int position = Array.IndexOf(rows, record);
        // Only rows before the range are searched, matching the read order; a record not found in
        // the array has the whole list searched.
        MissionCondition14 target = rows.Take(position < 0 ? rows.Length : position)
            .FirstOrDefault(other => other.GUID == record.ConditionRef);
        // The ends are shown unsigned, so a stored -1 reads as 65535.
        string span = $"{(ushort)record.FlagIndexOrRangeLower} to {(ushort)record.OperatorOrRangeUpperOrResult}";
        // A target that is missing, or is neither a draw nor a random table, reads as never
        // holding, e.g. "0 to 9 of condition 4 (never holds)".
        return (target?.Type) switch
        {
            TriggerConditions.Draw => $"draw {span} of condition {record.ConditionRef}",
            TriggerConditions.RandomTable => $"option {span} of condition {record.ConditionRef}",
            _ => $"{span} of condition {record.ConditionRef} (never holds)",
        };
    }

    /// <summary>Why the condition <paramref name="guid"/> cannot be edited here, or null where it can.</summary>
    public static string WhyFixed(MissionDocument document, short guid)
    {
        // Checked first so that Record below cannot throw.
        if (IndexOf(document, guid) is null)
            return Gone;
        MissionCondition14 record = Record(document, guid);

        // IndexOf and Record resolve only the first match, so an edit to a duplicated GUID would
        // reach one record and leave the others.
        if (Records(document).Count(other => other.GUID == guid) > 1)
            return $"More than one record carries condition {guid}.";
        if (InRandomTable(document, guid))
            return "A random table is edited in its own view: click it under Random tables in the Mission panel.";
        // Types outside 0 to RandomTable are refused.
        return record.Type is >= 0 and <= TriggerConditions.RandomTable ? null : $"Its type, {record.Type}, is none the load reads.";
    }

    /// <summary>Whether <paramref name="guid"/> is a random table, or a range over one.</summary>
    public static bool InRandomTable(MissionDocument document, short guid)
    {
        // A missing GUID gives false rather than throwing.
        if (IndexOf(document, guid) is null)
            return false;
        MissionCondition14 record = Record(document, guid);
        // A range counts only when its parent, the first earlier record carrying its reference, is
        // a random table.
        return record.Type == TriggerConditions.RandomTable
               || (record.Type == TriggerConditions.Range && ParentOf(document, guid)?.Type == TriggerConditions.RandomTable);
    }

    /// <summary>Why <paramref name="guid"/> cannot require <paramref name="required"/> (or no condition, for <c>-1</c>), or null where it can.</summary>
    public static string WhyNoRequirement(MissionDocument document, short guid, short required)
    {
        // Coming first, this also guarantees guid exists, so Record and IndexOf below do not fail.
        if (WhyFixed(document, guid) is { } fixedReason) return fixedReason;
        bool range = Record(document, guid).Type == TriggerConditions.Range;
        // A range's reference is its target, so clearing it is refused.
        if (required == TriggerReferences.None)
            return range ? "A range is over a draw." : null;
        if (required == guid) return "A condition cannot require itself.";
        int? index = IndexOf(document, required);
        if (index is not { } position) return $"The mission has no condition {required}.";
        // The guid's own index is never null here, because WhyFixed returned Gone for a missing
        // one. Equal positions cannot occur once required differs from guid, so only earlier
        // conditions pass.
        if (position > IndexOf(document, guid))
            return $"Condition {required} comes after it: the conditions are read in order, so one can require only a condition before it.";
        // A range may point only at a draw. Ranges over a random table never get here, because
        // WhyFixed refuses them.
        return !range || Records(document)[position].Type == TriggerConditions.Draw ? null : $"Condition {required} is not a draw.";
    }

    /// <summary>Why the condition cannot be deleted, or null where it can.</summary>
    public static string WhyNoDelete(MissionDocument document, short guid)
    {
        string reason = WhyFixed(document, guid);
        if (reason is not null) return reason;
        // Deleting is refused while any record or string names it.
        return Namers(document, guid).Any ? "Records reference it." : null;
    }

    /// <summary>A new, unnamed flag test; <paramref name="guid"/> is its id.</summary>
    public static MsnEdit CreateFlagTest(MissionDocument document, out short guid)
        => Create(document, AppendFlagTest, out guid);

    /// <summary>A new, unnamed draw; <paramref name="guid"/> is its identifier.</summary>
    public static MsnEdit CreateDraw(MissionDocument document, out short guid)
        => Create(document, AppendDraw, out guid);

    /// <summary>A new, unnamed range, reading <paramref name="draw"/>, which must be one.</summary>
    public static MsnEdit CreateRange(MissionDocument document, short draw, out short guid)
    {
        // A None or missing draw falls through to the throw.
        int? position = IndexOf(document, draw);
        if (position is not null && Records(document)[(int)position].Type == TriggerConditions.Draw)
            return Create(document, (MissionDocument inside, out short created) => AppendRange(inside, draw, out created), out guid);
        throw new InvalidOperationException($"Condition {draw} is not a draw.");
    }

    /// <summary>
    /// A new flag test reads "flag 8 &gt; 0" and requires nothing.
    /// </summary>
    private static void AppendFlagTest(MissionDocument document, out short guid)
        => Append(document, new MissionCondition14
        {
            ConditionRef = TriggerReferences.None, Type = TriggerConditions.FlagTest,
            FlagIndexOrRangeLower = NewFlag, OperatorOrRangeUpperOrResult = NewOperator, ComparisonOperand = NewValue
        }, out guid);

    /// <summary>
    /// A new draw reads "draw below 11".
    /// </summary>
    private static void AppendDraw(MissionDocument document, out short guid)
        => Append(document, new MissionCondition14
        {
            ConditionRef = TriggerReferences.None, Type = TriggerConditions.Draw, FlagIndexOrRangeLower = NewBound
        }, out guid);

    /// <summary>
    /// A new range reads "draw 0 to 9 of condition" followed by the draw's GUID.
    /// </summary>
    private static void AppendRange(MissionDocument document, short draw, out short guid)
        => Append(document, new MissionCondition14
        {
            ConditionRef = draw, Type = TriggerConditions.Range,
            FlagIndexOrRangeLower = NewLow, OperatorOrRangeUpperOrResult = NewHigh
        }, out guid);

    private static MsnEdit Create(MissionDocument document, Appending append, out short guid)
    {
        short created = TriggerReferences.None;
        // An out parameter cannot be used inside a lambda, so the id goes through a local and is
        // copied out once Change returns. If the lambda never runs, guid comes out as None.
        MsnEdit edit = document.Change(() =>
        {
            append(document, out created);
        });
        guid = created;
        return edit;
    }

    private static void Append(MissionDocument document, MissionCondition14 record, out short guid)
    {
        // Every new record starts with LatestDraw 0, whatever its type.
        record.LatestDraw = 0;
        document.Append(Row, record, out guid);
    }

    /// <summary>Which flag the condition reads; the operator and the operand are kept.</summary>
    public static MsnEdit SetFlag(MissionDocument document, short guid, short flag)
    {
        // E.g. 1000 is refused; 999 is the last flag.
        if (flag is < 0 or >= Flags) throw new ArgumentOutOfRangeException(nameof(flag), flag, $"A flag is 0 to {Flags - 1}.");
        return Write(document, guid, TriggerConditions.FlagTest, record => record.FlagIndexOrRangeLower = flag);
    }

    /// <summary>The comparison; the value is what <see cref="SetValue"/> gives it.</summary>
    public static MsnEdit SetOperator(MissionDocument document, short guid, short op)
    {
        // So an operator written here never reads as "never holds".
        if (!Operators.Contains(op)) throw new ArgumentOutOfRangeException(nameof(op), op, "An operator is 0x119 to 0x11e.");
        return Write(document, guid, TriggerConditions.FlagTest, record => record.OperatorOrRangeUpperOrResult = op);
    }

    /// <summary>
    /// Any short is accepted as the operand.
    /// </summary>
    public static MsnEdit SetValue(MissionDocument document, short guid, short value)
        => Write(document, guid, TriggerConditions.FlagTest, record => record.ComparisonOperand = value);

    /// <summary>
    /// A draw's bound, which must be at least 1; <see cref="MaxBound"/> is how high it goes.
    /// </summary>
    public static MsnEdit SetBound(MissionDocument document, short guid, short bound)
    {
        // Only the lower end needs checking: a short never exceeds 32767, which is MaxBound.
        if (bound < 1) throw new ArgumentOutOfRangeException(nameof(bound), bound, $"A bound is 1 to {MaxBound}.");
        return Write(document, guid, TriggerConditions.Draw, record => record.FlagIndexOrRangeLower = bound);
    }

    public static MsnEdit SetEnds(MissionDocument document, short guid, short low, short high)
    {
        // The upper limit is again the short range itself, so only negatives are refused.
        if (low < 0 || high < 0) throw new ArgumentOutOfRangeException(nameof(low), $"A range's ends are 0 to {MaxBound}.");
        return Write(document, guid, TriggerConditions.Range,
            record => { record.FlagIndexOrRangeLower = low; record.OperatorOrRangeUpperOrResult = high; });
    }

    /// <summary>What the condition requires first (<see cref="TriggerReferences.None"/> clears it).</summary>
    /// <remarks>
    /// Throws rather than refusing when the edit is fixed, because an edit
    /// screen disables its button from that reason and so never makes the
    /// call: the throw is what a caller that does has asked for.
    /// </remarks>
    public static MsnEdit SetRequirement(MissionDocument document, short guid, short required)
    {
        string reason = WhyNoRequirement(document, guid, required);
        if (reason is not null) throw new InvalidOperationException(reason);
        // No type is required here: WhyNoRequirement applies the rules per type.
        return Write(document, guid, null, record => record.ConditionRef = required);
    }

    /// <summary>Deletes the condition, whatever its type.</summary>
    /// <remarks>
    /// Throws rather than refusing when the condition cannot be deleted, which
    /// is the same thing <see cref="SetRequirement"/> and <see cref="SetFlag"/>
    /// do: an edit screen disables its button from that reason instead
    /// (<see cref="WhyNoDelete"/>).
    /// </remarks>
    public static MsnEdit Delete(MissionDocument document, short guid)
    {
        string reason = WhyNoDelete(document, guid);
        if (reason is not null) throw new InvalidOperationException(reason);
        return document.Change(() => document.Remove(Row, guid));
    }

    /// <summary>
    /// Throws when <paramref name="guid"/> is not a condition the editor writes, or is not of
    /// <paramref name="type"/>, so a caller cannot blank a condition this code says nothing
    /// about (or one of another type) into one it does.
    /// </summary>
    private static MsnEdit Write(MissionDocument document, short guid, short? type, Action<MissionCondition14> write)
    {
        // This covers a missing, duplicated, random-table or unknown-type condition.
        if (WhyFixed(document, guid) is { } reason) throw new InvalidOperationException(reason);
        if (type is { } wanted && Record(document, guid).Type != wanted)
            throw new InvalidOperationException($"Condition {guid} is not of type {wanted}.");
        int index = IndexOf(document, guid).Value; // WhyFixed's missing is one of its cases.
        // The position is taken before Change, and the rewrite goes by position, not by GUID.
        return document.Change(() => document.Rewrite(Row, index, write));
    }

    /// <summary>
    /// Every record and string that names <paramref name="guid"/> as its condition.
    /// </summary>
    public static ConditionNamers Namers(MissionDocument document, short guid)
    {
        MissionFile mission = document.Mission;
        List<MsnRecordId> records = [];
        // None never counts as referenced by anything.
        if (guid == TriggerReferences.None)
            return new ConditionNamers(records, []);

        // A null array is treated as empty, and null entries are skipped.
        void Among<T>(int row, T[] rowRecords, Func<T, short> condition)
        {
            for (int at = 0; at < (rowRecords ?? []).Length; at++)
                if (rowRecords[at] is { } found && condition(found) == guid)
                    records.Add(new MsnRecordId(row, at));
        }

        // Conditions are searched too, so a range over a draw, or any condition requiring this
        // one, blocks its deletion.
        Among(MsnRecordId.Conditions, mission.Conditions, record => record.ConditionRef);
        // A settings patch carries its condition in Data[0].
        Among(MsnRecordId.Settings, mission.SettingsPatches, record => record.Data[0]);
        Among(MsnRecordId.MovieData, mission.MovieChoices, record => record.ConditionRef);
        Among(MsnRecordId.Texts, mission.Texts, record => record.ConditionRef);
        // The debrief is raw bytes of 64 per record, whose first two bytes are its condition, read
        // in the machine's byte order. A partial record at the end is skipped: 130 bytes give
        // slots 0 and 1 and leave 2 bytes unread.
        if (mission.DebriefBytes is { } debrief)
            for (int slot = 0; (slot + 1) * DebriefRecordLength <= debrief.Length; slot++)
                if (BitConverter.ToInt16(debrief, slot * DebriefRecordLength) == guid)
                    records.Add(new MsnRecordId(MsnRecordId.Debriefs, slot));
        Among(MsnRecordId.MapPoints, mission.Points, record => record.ConditionRef);
        Among(MsnRecordId.Headings, mission.Headings, record => record.ConditionRef);
        Among(MsnRecordId.WaypointGroups, mission.WaypointGroups, record => record.ConditionRef);
        Among(MsnRecordId.TriggerAreas, mission.TriggerAreas, record => record.ConditionRef);
        Among(MsnRecordId.Actions, mission.Actions, record => record.ConditionRef);
        Among(MsnRecordId.ActionTimers, mission.ActionTimers, record => record.ConditionRef);
        Among(MsnRecordId.Mechs, mission.Mechs, record => record.ConditionRef);
        Among(MsnRecordId.Flyers, mission.Flyers, record => record.ConditionRef);
        Among(MsnRecordId.Bases, mission.Bases, record => record.ConditionRef);
        Among(MsnRecordId.Orders, mission.Orders, record => record.ConditionRef);
        Among(MsnRecordId.Groups, mission.Groups, record => record.ConditionRef);
        Among(MsnRecordId.Objectives, mission.Objectives, record => record.ConditionRef);

        // Strings in the text file are listed by index, apart from the records.
        List<int> strings = [];
        MissionStringFile.StringEntry[] texts = document.Text?.Strings ?? [];
        for (int at = 0; at < texts.Length; at++)
            if (texts[at].ConditionRef == guid) strings.Add(at);
        return new ConditionNamers(records, strings);
    }

    /// <summary>Every value <see cref="SetOperator"/> may write.</summary>
    public static IReadOnlyList<short> Operators { get; } =
    [TriggerConditions.EqualTo, TriggerConditions.NotEqualTo, TriggerConditions.LessThan, TriggerConditions.LessThanOrEqual,
     TriggerConditions.GreaterThan, TriggerConditions.GreaterThanOrEqual];

    /// <summary>
    /// Func cannot declare an out parameter, hence this delegate.
    /// </summary>
    internal delegate void Appending(MissionDocument document, out short guid);
}

/// <summary>A debrief slot and its id.</summary>
public readonly record struct DebriefLine(int Slot, short Id);

/// <summary>One case of a loss condition, and what, where it holds, it counts for.</summary>
public sealed record LossCase(int Record, short Condition, PresenceRule Rule, string Text);

/// <summary>
/// One displayed slot and the cases that read it.
/// </summary>
public sealed record LossLine(DebriefLine Line, int Blank, IReadOnlyList<LossCase> Cases);
