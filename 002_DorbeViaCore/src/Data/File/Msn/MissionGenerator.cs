using System.IO;
using DorbeVia.Core.Data.File.Msn.Script;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One load of a mission as the game makes it. The conditions are resolved in file order against
/// the campaign's flags and the rolls; the settings patches, the text package and rows 6 to 17 are
/// read in that order, a record whose condition fails being left out, a record that picks from a
/// random table taking its template's words first, and a record whose GUID an earlier one holds
/// merging into that slot. script.dat and the mission's text are written from what the load kept.
/// </summary>
public sealed class MissionGenerator
{
    private const int FirstScriptRow = 6;
    private const int RouteRow = 8;
    private const int ObjectiveRow = 17;
    private const int PackageWords = 144 / 2;
    private const int RouteWords = 5;
    private const int ScriptWord = 3;

    private readonly MissionFile _mission;
    private readonly MissionStringFile.StringEntry[] _strings;
    private readonly short[] _flags;
    private readonly Func<short, int> _roll;
    private readonly MissionFileTransformer _codec = new();
    // The first record of each GUID, whether it holds, and its roll.
    private readonly Dictionary<short, (MissionCondition14 Record, bool Holds, int Value)> _conditions = new();
    // Each random table's option that took its roll.
    private readonly Dictionary<short, short> _picked = new();
    // The words of the slots each row exports, in slot order.
    private readonly Dictionary<int, List<short[]>> _blocks = new();
    private readonly List<MissionStringFile.StringEntry> _lines = new();
    private MissionText144? _package;

    private MissionGenerator(MissionFile mission, MissionStringFile.StringEntry[] strings, short[] flags, Func<short, int> roll)
    {
        _mission = mission;
        _strings = strings;
        _flags = flags;
        _roll = roll;
    }

    /// <summary>The script.dat header's ten words, as the settings patches that hold leave them.</summary>
    public short[] Header { get; } = Enumerable.Range(0, MissionGeneration.HeaderWords).Select(MissionSettingsPatch.Unset).ToArray();

    public MissionProvenance Provenance { get; } = new();

    /// <param name="flags">The campaign's 1000 flags.</param>
    /// <param name="clears">Takes the flags the settings patches that hold clear, slot by slot.</param>
    /// <param name="roll">Gives a roll below the bound it is passed.</param>
    public static MissionGenerator Load(byte[] msn, byte[]? text, short[] flags, short[] clears, Func<short, int> roll)
    {
        var generator = new MissionGenerator(
            new MissionFileTransformer().Parse(msn) ?? throw new InvalidDataException("Not a mission file."),
            text is null ? [] : new MissionStringFileTransformer().Parse(text).Strings ?? [],
            flags, roll);
        generator.Conditions();
        generator.Settings(clears);
        generator.Package();
        for (var row = FirstScriptRow; row < ObjectiveRow; row++)
            generator.Row(row);
        generator.Objectives();
        generator.Lines();
        return generator;
    }

    public byte[] WriteScriptDat()
    {
        var header = new byte[ScriptDat.HeaderSize];
        for (var word = 0; word < Header.Length; word++)
            BitConverter.TryWriteBytes(header.AsSpan(word * 2), Header[word]);
        return new ScriptDatTransformer().Write(new ScriptDat
        {
            HeaderBytes = header,
            Coordinates = Block(6, (MapPoint22 p) => new ScriptCoordinate { X = p.X, Y = p.Y, Z = p.Z }),
            Headings = Block(7, (Heading10 h) => new ScriptHeading { Degrees = h.Degrees }),
            WaypointGroups = Block(8, (WaypointGroup g) => new ScriptWaypointGroup { Waypoints = g.Waypoints }),
            TriggerAreas = Block(9, (TriggerArea12 a) => new ScriptTriggerArea
                { Shape = a.Shape, PointRef = a.PointRef, SecondPointOrRadius = a.SecondPointOrRadius }),
            Actions = Words(10, words => new ScriptAction { Words = words }),
            ActionTimers = Words(11, words => new ScriptActionTimer { Words = words }),
            Mechs = Words(12, words => new ScriptMechRecord { Words = words }),
            Flyers = Words(13, words => new ScriptFlyerRecord { Words = words }),
            Bases = Words(14, words => new ScriptBaseRecord { Words = words }),
            Orders = Words(15, words => new ScriptOrder { Words = words }),
            Groups = Words(16, words => new ScriptGroup { Words = words }),
            Objectives = _blocks[ObjectiveRow].Select(words => new ScriptObjective { Words = words }).ToArray(),
            ObjectiveTextRefs = _package?.ObjectiveLines ?? [],
        });
    }

    /// <summary>The mission's text: one entry a line, the last whose condition holds.</summary>
    public byte[] WriteMissionText() =>
        new MissionStringFileTransformer().Write(new MissionStringFile { Strings = _lines.ToArray() });

    private T[] Block<TRecord, T>(int row, Func<TRecord, T> export) =>
        _blocks[row].Select(words => export((TRecord)(object)_codec.Record(row, words))).ToArray();

    private T[] Words<T>(int row, Func<short[], T> export) =>
        _blocks[row].Select(words => export(words[ScriptWord..])).ToArray();

    /// <summary>-1 always holds; a condition the mission lacks, or one read later, never does.</summary>
    private bool Holds(short condition) =>
        condition == TriggerReferences.None || _conditions.TryGetValue(condition, out var c) && c.Holds;

    private void Conditions()
    {
        foreach (var record in _mission.Conditions ?? [])
        {
            if (record.GUID == TriggerReferences.None || _conditions.ContainsKey(record.GUID))
                continue;
            var holds = false;
            var value = 0;
            switch (record.Type)
            {
                case TriggerConditions.FlagTest:
                    holds = Holds(record.ConditionRef) && Test(record);
                    break;
                case TriggerConditions.Draw or TriggerConditions.RandomTable:
                    var bound = record.Type == TriggerConditions.Draw ? record.FlagIndexOrRangeLower : record.ComparisonOperand;
                    holds = Holds(record.ConditionRef) && bound >= 1;
                    if (holds)
                        value = _roll(bound);
                    break;
                case TriggerConditions.Range:
                    // A roll of a random table counts for its first option covering it only.
                    holds = _conditions.TryGetValue(record.ConditionRef, out var target) && target.Holds
                        && target.Record.Type is TriggerConditions.Draw or TriggerConditions.RandomTable
                        && (ushort)record.FlagIndexOrRangeLower <= target.Value && target.Value <= (ushort)record.OperatorOrRangeUpperOrResult
                        && (target.Record.Type == TriggerConditions.Draw || _picked.TryAdd(target.Record.GUID, record.GUID));
                    break;
            }
            _conditions[record.GUID] = (record, holds, value);
        }
    }

    private bool Test(MissionCondition14 record)
    {
        if (record.FlagIndexOrRangeLower is < 0 or >= ConditionEditing.Flags)
            return false;
        var flag = _flags[record.FlagIndexOrRangeLower];
        var operand = record.ComparisonOperand;
        return record.OperatorOrRangeUpperOrResult switch
        {
            TriggerConditions.EqualTo => flag == operand,
            TriggerConditions.NotEqualTo => flag != operand,
            TriggerConditions.LessThan => flag < operand,
            TriggerConditions.LessThanOrEqual => flag <= operand,
            TriggerConditions.GreaterThan => flag > operand,
            TriggerConditions.GreaterThanOrEqual => flag >= operand,
            _ => false,
        };
    }

    private void Settings(short[] clears)
    {
        var patches = _mission.SettingsPatches ?? [];
        for (var index = 0; index < patches.Length; index++)
        {
            var data = patches[index].Data;
            if (!Holds(data[0]))
                continue;
            Provenance.HeaderPatched(index);
            for (var word = 0; word < Header.Length; word++)
            {
                // A patch that writes a word's unset value leaves that word alone.
                if (data[MissionSettingsPatch.HeaderWordsStart + word] == MissionSettingsPatch.Unset(word))
                    continue;
                Header[word] = data[MissionSettingsPatch.HeaderWordsStart + word];
                Provenance.HeaderWordWritten(word, index);
            }
            for (var slot = 0; slot < clears.Length && MissionSettingsPatch.ClearListStart + slot < data.Length; slot++)
                if (data[MissionSettingsPatch.ClearListStart + slot] != -1)
                    clears[slot] = data[MissionSettingsPatch.ClearListStart + slot];
        }
    }

    /// <summary>The last text package whose condition holds is the one the load keeps.</summary>
    private void Package()
    {
        var texts = _mission.Texts ?? [];
        for (var index = 0; index < texts.Length; index++)
        {
            if (!Holds(texts[index].ConditionRef))
                continue;
            _package = texts[index];
            Provenance.TextPackage(index, PackageWords);
        }
    }

    /// <summary>
    /// Reads one row. Only a record with a GUID takes a script.dat slot; one without stays in the
    /// row's slots, where a later record can pick it as a template.
    /// </summary>
    private void Row(int row)
    {
        var words = (MsnRows.Find(_mission, row) ?? Array.Empty<MapObject>()).Cast<MapObject>().Select(_codec.Words).ToArray();
        var slots = new List<short[]>();
        var slotOf = new Dictionary<int, int>();
        var byGuid = new Dictionary<short, int>();
        for (var index = 0; index < words.Length; index++)
        {
            if (!Holds(words[index][MergeRules.ConditionWord]))
                continue;
            if (Template(row, index, words) is { } template && slotOf.TryGetValue(template, out var from))
                foreach (var span in MergeRules.TemplateCopy(row))
                {
                    // A route takes the template's whole list; other rows take the span in place.
                    if (row == RouteRow)
                        words[index] = [.. words[index][..span.First], .. slots[from][span.First..]];
                    else
                        Array.Copy(slots[from], span.First, words[index], span.First, span.Count);
                    Provenance.CopiedFromTemplate(from, span.First, span.Count);
                }

            var own = words[index];
            if (own[MapObject.GUIDWord] != -1 && byGuid.TryGetValue(own[MapObject.GUIDWord], out var target))
            {
                Provenance.Merging(row, target, index);
                Merge(row, slots, target, own);
                continue;
            }
            Provenance.Added(row, index, row == RouteRow ? own.Take(RouteWords).ToArray() : own);
            slotOf[index] = slots.Count;
            if (own[MapObject.GUIDWord] != -1)
                byGuid[own[MapObject.GUIDWord]] = slots.Count;
            slots.Add(own);
        }
        _blocks[row] = slots.Where(own => own[MapObject.GUIDWord] != -1).ToList();
    }

    /// <summary>
    /// The record a random table picks for <paramref name="index"/>: of the tables its key names, the
    /// first whose roll an option took, and of the records before it, the first under that option.
    /// </summary>
    private int? Template(int row, int index, short[][] words)
    {
        var key = words[index][MergeRules.RandomTableKeyWord];
        if (MergeRules.TemplateCopy(row).Count == 0 || key == -1)
            return null;
        foreach (var record in _mission.Conditions ?? [])
        {
            if (record.Type != TriggerConditions.RandomTable || record.FlagIndexOrRangeLower != key
                || !_picked.TryGetValue(record.GUID, out var option))
                continue;
            var template = Array.FindIndex(words, 0, index, other => other[MergeRules.ConditionWord] == option);
            return template < 0 ? null : template;
        }
        return null;
    }

    /// <summary>
    /// A replacing row's record takes the slot whole; on other rows it writes the overlay words it
    /// does not leave unset.
    /// </summary>
    private void Merge(int row, List<short[]> slots, int target, short[] own)
    {
        if (MergeRules.Replaces(row))
        {
            Provenance.Wrote(0, row == RouteRow ? Math.Min(RouteWords, slots[target].Length) : slots[target].Length);
            slots[target] = own;
            return;
        }
        foreach (var span in MergeRules.Overlay(row))
            for (var word = span.First; word < span.First + span.Count; word++)
                if (own[word] != span.Unset)
                {
                    slots[target][word] = own[word];
                    Provenance.Wrote(word, 1);
                }
    }

    /// <summary>Every objective whose condition holds takes a slot.</summary>
    private void Objectives()
    {
        var objectives = _mission.Objectives ?? [];
        var block = _blocks[ObjectiveRow] = new();
        for (var index = 0; index < objectives.Length; index++)
        {
            if (objectives[index] is not { } objective || !Holds(objective.ConditionRef))
                continue;
            short[] words = [objective.ConditionRef, objective.Required, objective.ConditionCode, objective.SubjectKind,
                objective.SubjectRef, objective.PointRef, objective.RouteRef, objective.TextRef, objective.PairCount,
                .. objective.Pairs.SelectMany(pair => new[] { pair.CounterRef, pair.Op })];
            Provenance.Added(ObjectiveRow, index, words);
            block.Add(words[1..]);
        }
    }

    /// <summary>Each line is the last entry of its GUID whose condition holds.</summary>
    private void Lines()
    {
        var lineOf = new Dictionary<short, int>();
        for (var index = 0; index < _strings.Length; index++)
        {
            var entry = _strings[index];
            if (entry.Guid == -1 || !Holds(entry.ConditionRef))
                continue;
            if (lineOf.TryGetValue(entry.Guid, out var line))
            {
                _lines[line] = entry;
                Provenance.LineReplaced(line, index);
                continue;
            }
            lineOf[entry.Guid] = _lines.Count;
            _lines.Add(entry);
            Provenance.LineAdded(index);
        }
    }
}
