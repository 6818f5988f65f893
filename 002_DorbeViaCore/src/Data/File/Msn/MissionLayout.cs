using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn
{
    /// <summary>
    /// A readable view of one .msn and its string file.
    ///
    /// Records of a row that share a GUID are merged into one entry. The records whose condition is the
    /// first record's condition form its base and set its words. The others are kept beside it as
    /// variations.
    /// </summary>
    public sealed class MissionLayout
    {
        /// <summary>
        /// The value of a reference or word that is not set.
        /// </summary>
        public const short Unset = -1;

        /// <summary>
        /// The rows whose records are keyed by GUID.
        /// </summary>
        private const int FirstGuidRow = 6;
        private const int LastGuidRow = 16;

        /// <summary>
        /// The waypoint group row, whose word sources cover only its first five words.
        /// </summary>
        private const int RouteRow = 8;

        /// <summary>
        /// The group row, whose records name their members.
        /// </summary>
        private const int GroupRow = 16;

        /// <summary>
        /// The objective row. An objective carries its condition directly rather than by a GUID.
        /// </summary>
        private const int ObjectiveRow = 17;

        /// <summary>
        /// The rows of the conditions and of the header patches.
        /// </summary>
        private const int ConditionRow = 1;
        private const int SettingsRow = 2;

        /// <summary>
        /// The condition type of a range that names a selection table.
        /// </summary>
        private const short RangeType = 2;

        /// <summary>
        /// The condition type of a selection table.
        /// </summary>
        private const short TableType = 3;

        /// <summary>
        /// The number of header words in a settings patch.
        /// </summary>
        private const int HeaderWordCount = 10;

        private readonly Dictionary<int, List<LayoutEntry>> _rows = new();
        private readonly Dictionary<(int Row, short Guid), LayoutEntry> _entries = new();
        private readonly List<LayoutCondition> _conditions = new();
        private readonly Dictionary<short, LayoutCondition> _conditionOf = new();
        private readonly List<LayoutLine> _lines = new();
        private readonly Dictionary<short, LayoutLine> _lineOf = new();
        private readonly List<LayoutObjective> _objectives = new();

        private MissionLayout() { }

        /// <summary>
        /// The mission header, merged from its settings patches, or null when there are none.
        /// </summary>
        public LayoutHeader Header { get; private set; }

        /// <summary>
        /// True when the mission's extensions mark it as Brirator only.
        /// </summary>
        public bool BriratorOnly { get; private set; }

        /// <summary>
        /// The header words in the order the game reads them, each the word the header's base patches
        /// give, or the word the mission leaves unset.
        /// </summary>
        public IReadOnlyList<short> HeaderWords =>
            Header?.Words ?? Enumerable.Range(0, HeaderWordCount).Select(MissionSettingsPatch.Unset).ToArray();

        /// <summary>
        /// The objectives, in order.
        /// </summary>
        public IReadOnlyList<LayoutObjective> Objectives => _objectives;

        /// <summary>
        /// The conditions, each with the records that set it and the single condition it is.
        /// </summary>
        public IReadOnlyList<LayoutCondition> Conditions => _conditions;

        /// <summary>
        /// The announcement strings, each with its variations and the one that is shown.
        /// </summary>
        public IReadOnlyList<LayoutLine> Lines => _lines;

        /// <summary>
        /// A merged row, in the order of its first records.
        /// </summary>
        public IReadOnlyList<LayoutEntry> Entries(int row)
        {
            if (row < FirstGuidRow || row > LastGuidRow)
            {
                throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 6 to 16 are the rows keyed by GUID.");
            }

            // Build fills every row from 6 to 16, even one with no records, so this lookup finds
            // the row.
            return _rows[row];
        }

        /// <summary>
        /// A merged row as the record type the catalogue stores.
        /// </summary>
        public IReadOnlyList<LayoutEntry<T>> Entries<T>() where T : MapObject =>
            Entries(RowOf<T>()).Cast<LayoutEntry<T>>().ToList();

        /// <summary>
        /// One record, by the row and the GUID it is looked up by.
        /// </summary>
        public LayoutEntry Entry(int row, short guid) =>
            _entries.GetValueOrDefault((row, guid));

        /// <summary>
        /// One record, by its GUID, as the record type the catalogue stores.
        /// </summary>
        public LayoutEntry<T> Entry<T>(short guid) where T : MapObject =>
            (LayoutEntry<T>)Entry(RowOf<T>(), guid);

        /// <summary>
        /// The condition a GUID names, or null.
        /// </summary>
        public LayoutCondition Condition(short guid) => _conditionOf.GetValueOrDefault(guid);

        /// <summary>
        /// The announcement a handle names, or null.
        /// </summary>
        public LayoutLine Line(short id) => _lineOf.GetValueOrDefault(id);

        /// <summary>
        /// Merges the records of the file the way the game merges them.
        /// </summary>
        public static MissionLayout Build(MissionFile file, MissionStringFile text = null)
        {
            var layout = new MissionLayout();
            // A file without conditions is read as having none, so picks find no table.
            var conditions = file.Conditions ?? Array.Empty<MissionCondition14>();
            var codec = new MissionFileTransformer();

            var merged = new Dictionary<int, List<Merged>>();
            for (var row = FirstGuidRow; row <= LastGuidRow; row++)
            {
                merged[row] = Merge(file, row, conditions, codec);
            }

            // The groups claim the members they name.
            var claims = Claims(merged[GroupRow], codec);

            // A second pass, because claims need every group of row 16 merged first, and only rows
            // 12 to 14 can be claimed.
            for (var row = FirstGuidRow; row <= LastGuidRow; row++)
            {
                var entries = new List<LayoutEntry>();
                foreach (var group in merged[row])
                {
                    var entry = group.ToEntry(
                        codec, claims.TryGetValue((row, group.Guid), out var claim) ? claim : null);
                    entries.Add(entry);
                    layout._entries[(row, group.Guid)] = entry;
                }

                layout._rows[row] = entries;
            }

            layout.AddHeader(file);
            layout.AddObjectives(file);
            layout.AddConditions(conditions);
            // Without a string file there are no lines.
            layout.AddLines(text);
            layout.BriratorOnly = file.Extensions?.BriratorOnly ?? false;
            return layout;
        }

        private static int RowOf<T>() where T : MapObject
        {
            return !RowOfType.TryGetValue(typeof(T), out var row)
                ? throw new ArgumentException("A " + typeof(T).Name + " is not a record of rows 6 to 16.", nameof(T))
                : row;
        }

        /// <summary>
        /// Merges one row. Records that share a GUID form one group; a record without a GUID is skipped.
        /// </summary>
        private static List<Merged> Merge(
            MissionFile file, int row, MissionCondition14[] conditions, MissionFileTransformer codec)
        {
            var array = MsnRows.Find(file, row);
            var source = array != null ? array.Cast<MapObject>().ToArray() : Array.Empty<MapObject>();

            // The words as read, the supplier of every word, and a selection pick for each record when
            // the row copies from a template, computed before the merge.
            var words = new short[source.Length][];
            var origins = new WordSource[source.Length][];
            var picks = new LayoutPick[source.Length];
            var hasTemplateCopy = MergeRules.TemplateCopy(row).Count > 0;
            for (var index = 0; index < source.Length; index++)
            {
                var record = new MsnRecordId(row, index);
                words[index] = codec.Words(source[index]);
                // Only the first five words of a route record have a tracked supplier. Every other
                // row tracks every word.
                origins[index] = new WordSource[row == RouteRow ? 5 : words[index].Length];
                Array.Fill(origins[index], new WordSource(record, null));
                var key = hasTemplateCopy ? words[index][2] : (short)-1;
                // Only rows with a template copy read word 2 as a selection key, and a key of -1
                // selects nothing. Either way picks[index] stays null, and Merged.Add skips null
                // picks.
                if (key != -1)
                {
                    // Picks run in file order over the words array itself. A record's pick
                    // therefore sees the words of earlier records after their own copies have been
                    // applied.
                    picks[index] = Pick(record, key, conditions, words);
                    if (picks[index].Shown?.Record is { } shown)
                    {
                        // The copy happens before merging, so a group's base and variations
                        // already hold the template words they picked.
                        CopyOption(row, words, origins, shown.Index, index);
                    }
                }
            }

            var groups = new List<Merged>();
            var byGuid = new Dictionary<short, Merged>();
            for (var index = 0; index < source.Length; index++)
            {
                // A record without a GUID joins no group. Its words were still read and copied
                // above, so a later record can still pick it as a template.
                if (source[index].GUID == -1)
                {
                    continue;
                }

                if (!byGuid.TryGetValue(source[index].GUID, out var group))
                {
                    // The first record of a GUID sets the group's condition (word 1) and its
                    // starting words.
                    byGuid[source[index].GUID] = group = new Merged(
                        row, source[index].GUID, words[index][1],
                        words[index], origins[index]);
                    groups.Add(group);
                }

                // The first record is added as well. With no base yet it only becomes the first
                // base, without any overlay.
                group.Add(index, words[index], origins[index], picks[index]);
            }

            return groups;
        }

        /// <summary>
        /// Copies a picked record's template words into the record that picks it, and records the
        /// supplier of each copied word.
        /// </summary>
        private static void CopyOption(
            int row, short[][] words, WordSource[][] origins, int source, int target)
        {
            var user = new MsnRecordId(row, target);
            foreach (var span in MergeRules.TemplateCopy(row))
            {
                if (row == RouteRow)
                {
                    // On the route row the target keeps its words before span.First and takes the
                    // source's whole tail from there, so it ends up with the source's length.
                    // Other rows copy exactly span.Count words in place.
                    words[target] = [..words[target][..span.First], ..words[source][span.First..]];
                }
                else
                {
                    Array.Copy(words[source], span.First, words[target], span.First, span.Count);
                }

                for (var word = span.First; word < span.First + span.Count; word++)
                {
                    var origin = origins[source][word];
                    // A chained copy points back to the record that first held the word. Say
                    // record 3 picks record 1, which had copied from record 0: the words copied
                    // into 3 get CopiedFrom = record 0 and Record = record 3.
                    origins[target][word] = new WordSource(user, origin.CopiedFrom ?? origin.Record);
                }
            }
        }

        /// <summary>
        /// The selection of one record: the table whose key equals the record's key, and for each range
        /// that names that table, the earliest record before this one whose condition is that range.
        /// </summary>
        private static LayoutPick Pick(
            MsnRecordId user, short key, MissionCondition14[] conditions, short[][] row)
        {
            // The first table whose lower bound equals the key is used. Options follow the file
            // order of the ranges that name that table.
            var table = conditions.FirstOrDefault(
                record => record.Type == TableType && record.FlagIndexOrRangeLower == key);
            if (table == null)
            {
                // Without a table the pick has table GUID -1 and no options, so nothing is copied.
                return new LayoutPick(user, key, -1, Array.Empty<LayoutOption>());
            }

            var options = new List<LayoutOption>();
            foreach (var record in conditions.Where(
                record => record.Type == RangeType && record.ConditionRef == table.GUID))
            {
                MsnRecordId? first = null;
                // Only records before the user can be an option, and the earliest match wins. A
                // matching record after the user leaves the option's record null.
                for (var index = 0; index < user.Index; index++)
                {
                    if (row[index][1] == record.GUID)
                    {
                        first = new MsnRecordId(user.Row, index);
                        break;
                    }
                }

                options.Add(new LayoutOption(record.GUID, first));
            }

            return new LayoutPick(user, key, table.GUID, options);
        }

        /// <summary>
        /// The members each merged group names, by their row and GUID, with the group's GUID and its
        /// condition. The first group to name a member keeps it.
        /// </summary>
        private static Dictionary<(int Row, short Guid), (short Group, short Condition)> Claims(
            List<Merged> groups, MissionFileTransformer codec)
        {
            var claims = new Dictionary<(int Row, short Guid), (short, short)>();
            foreach (var group in groups)
            {
                var record = (MissionGroup164)codec.Record(GroupRow, group.Words);
                // Member kinds 0, 1 and 2 name mechs, flyers and bases. Any other kind claims
                // nothing.
                var member = record.MemberKind switch
                {
                    0 => MechsRow,
                    1 => FlyersRow,
                    2 => BasesRow,
                    _ => (int?)null
                };
                if (member == null)
                {
                    continue;
                }

                foreach (var reference in record.MemberRefs)
                {
                    if (reference != -1)
                    {
                        // -1 is an empty member slot. TryAdd lets the first group, in group order,
                        // keep a member that several groups name.
                        claims.TryAdd((member.Value, reference), (record.GUID, group.Condition));
                    }
                }
            }

            return claims;
        }

        /// <summary>
        /// Merges the header patches. The patches whose condition is the first patch's condition set the
        /// header words; the others are kept as variations.
        /// </summary>
        private void AddHeader(MissionFile file)
        {
            var patches = file.SettingsPatches ?? Array.Empty<MissionSettingsPatch>();
            if (patches.Length == 0)
            {
                return;
            }

            // Word 0 of a patch is its condition. The first patch's condition is the base
            // condition.
            var condition = patches[0].Data[0];
            var records = new List<MsnRecordId>();
            var baseRecords = new List<MsnRecordId>();
            var variations = new List<LayoutHeaderVariation>();
            var words = new short[HeaderWordCount];
            var suppliers = new MsnRecordId?[HeaderWordCount];
            for (var word = 0; word < words.Length; word++)
            {
                // Header word 0 starts at 1 and every other header word at 0.
                words[word] = MissionSettingsPatch.Unset(word);
            }

            for (var index = 0; index < patches.Length; index++)
            {
                var record = new MsnRecordId(SettingsRow, index);
                var data = patches[index].Data;
                // Header word w lives at Data[1 + w]. A patch that writes the unset value counts
                // as not setting that word.
                var set = Enumerable.Range(0, words.Length)
                    .Where(word => data[MissionSettingsPatch.HeaderWordsStart + word] != MissionSettingsPatch.Unset(word))
                    .ToList();
                records.Add(record);
                if (data[0] != condition)
                {
                    // A variation keeps only which words it sets, never their values, and it
                    // leaves the header words unchanged.
                    variations.Add(new LayoutHeaderVariation(record, data[0], set));
                }
                else
                {
                    baseRecords.Add(record);
                    foreach (var word in set)
                    {
                        // Later base patches override earlier ones word by word, and each supplier
                        // is the last base patch that set the word.
                        words[word] = data[MissionSettingsPatch.HeaderWordsStart + word];
                        suppliers[word] = record;
                    }
                }
            }

            Header = new LayoutHeader(
                records, baseRecords, words, suppliers,
                Presence(condition, null, Array.Empty<LayoutPick>()), variations);
        }

        /// <summary>
        /// Copies each objective with the condition it carries.
        /// </summary>
        private void AddObjectives(MissionFile file)
        {
            var objectives = file.Objectives ?? Array.Empty<MissionObjective58>();
            for (var index = 0; index < objectives.Length; index++)
            {
                var objective = objectives[index];
                // Null objectives are skipped but the rest keep their array index, so indices can
                // have gaps.
                if (objective != null)
                {
                    _objectives.Add(new LayoutObjective(
                        index,
                        (MissionObjective58)MsnRows.CopyRecord(objective),
                        Presence(objective.ConditionRef, null, Array.Empty<LayoutPick>())));
                }
            }
        }

        /// <summary>
        /// Collects the condition records by GUID; the first record of each GUID is the condition.
        /// </summary>
        private void AddConditions(MissionCondition14[] conditions)
        {
            var byGuid = new Dictionary<short, List<MsnRecordId>>();
            var order = new List<short>();
            for (var index = 0; index < conditions.Length; index++)
            {
                var guid = conditions[index].GUID;
                if (guid == -1)
                {
                    continue;
                }

                if (!byGuid.TryGetValue(guid, out var records))
                {
                    byGuid[guid] = records = new List<MsnRecordId>();
                    order.Add(guid);
                }

                records.Add(new MsnRecordId(ConditionRow, index));
            }

            foreach (var guid in order)
            {
                var records = byGuid[guid];
                var condition = new LayoutCondition(
                    guid, records, (MissionCondition14)MsnRows.CopyRecord(conditions[records[0].Index]));
                _conditions.Add(condition);
                _conditionOf[guid] = condition;
            }
        }

        /// <summary>
        /// Collects the strings by GUID. The shown text is the last string under the first string's
        /// condition; strings under other conditions are kept as variations.
        /// </summary>
        private void AddLines(MissionStringFile text)
        {
            var strings = text?.Strings ?? Array.Empty<MissionStringFile.StringEntry>();
            var byGuid = new Dictionary<short, List<int>>();
            var order = new List<short>();
            for (var index = 0; index < strings.Length; index++)
            {
                var guid = strings[index].Guid;
                if (guid == -1)
                {
                    continue;
                }

                if (!byGuid.TryGetValue(guid, out var indices))
                {
                    byGuid[guid] = indices = new List<int>();
                    order.Add(guid);
                }

                indices.Add(index);
            }

            foreach (var guid in order)
            {
                var indices = byGuid[guid];
                var condition = strings[indices[0]].ConditionRef;
                // Last never throws here, because the first index always matches its own
                // condition.
                var shown = indices.Last(i => strings[i].ConditionRef == condition);
                var variations = indices
                    .Where(i => strings[i].ConditionRef != condition)
                    .Select(i => new LayoutTextVariation(i, strings[i].ConditionRef, strings[i].Val ?? ""))
                    .ToList();
                var line = new LayoutLine(
                    guid, indices, strings[shown].Val ?? "", shown,
                    Presence(condition, null, Array.Empty<LayoutPick>()), variations);
                _lines.Add(line);
                _lineOf[guid] = line;
            }
        }

        /// <summary>
        /// The conditions under which a record appears: its own, then its group's when that differs.
        /// </summary>
        private static LayoutPresence Presence(
            short condition, (short Group, short Condition)? group, IReadOnlyList<LayoutPick> picks)
        {
            var conditions = new List<short>();
            if (condition != -1)
            {
                conditions.Add(condition);
            }

            // The group's condition is added only when it is set and not already present. Own 5
            // with group 5 gives [5]; own -1 with group 7 gives [7].
            if (group is { } claim && claim.Condition != -1 && !conditions.Contains(claim.Condition))
            {
                conditions.Add(claim.Condition);
            }

            // An unclaimed record has group -1.
            return new LayoutPresence(conditions, group.HasValue ? group.Value.Group : (short)-1, picks);
        }

        private const int MechsRow = 12;
        private const int FlyersRow = 13;
        private const int BasesRow = 14;

        private static readonly Dictionary<Type, int> RowOfType = new()
        {
            [typeof(MapPoint22)] = 6,
            [typeof(Heading10)] = 7,
            [typeof(WaypointGroup)] = RouteRow,
            [typeof(TriggerArea12)] = 9,
            [typeof(MissionAction82)] = 10,
            [typeof(ActionTimer30)] = 11,
            [typeof(MechRosterEntry144)] = MechsRow,
            [typeof(FlyerRosterEntry102)] = FlyersRow,
            [typeof(BaseRosterEntry62)] = BasesRow,
            [typeof(MissionOrder22)] = 15,
            [typeof(MissionGroup164)] = GroupRow,
        };

        /// <summary>
        /// One GUID of a row as merged: its base records and the variations beside them.
        /// </summary>
        private sealed class Merged
        {
            private WordSource[] _suppliers;
            private readonly List<MsnRecordId> _records = new();
            private readonly List<MsnRecordId> _base = new();
            private readonly List<(int Index, short[] Words, LayoutPick Pick)> _variations = new();
            private readonly List<LayoutPick> _picks = new();

            public Merged(int row, short guid, short condition, short[] words, WordSource[] origins)
            {
                Row = row;
                Guid = guid;
                Condition = condition;
                // Cloned so that overlaying later base records never writes into the first
                // record's own array.
                Words = (short[])words.Clone();
                _suppliers = (WordSource[])origins.Clone();
            }

            public int Row { get; }
            public short Guid { get; }
            public short Condition { get; }

            /// <summary>
            /// The merged words of the base records.
            /// </summary>
            public short[] Words { get; private set; }

            public void Add(int index, short[] words, WordSource[] origins, LayoutPick pick)
            {
                var record = new MsnRecordId(Row, index);
                _records.Add(record);

                // A record whose condition differs from the first record's becomes a variation.
                // Its pick stays on the variation and is left out of the entry's presence.
                if (words[1] != Condition)
                {
                    _variations.Add((index, words, pick));
                    return;
                }

                if (pick != null)
                {
                    _picks.Add(pick);
                }

                // The first base record's words are already in place from the constructor. Only
                // later base records merge into them.
                if (_base.Count > 0)
                {
                    // On a replacing row the last base record wins outright, words and suppliers
                    // alike.
                    if (MergeRules.Replaces(Row))
                    {
                        Words = (short[])words.Clone();
                        _suppliers = (WordSource[])origins.Clone();
                    }
                    else
                    {
                        foreach (var span in MergeRules.Overlay(Row))
                        {
                            for (var word = span.First; word < span.First + span.Count; word++)
                            {
                                // On other rows a later base record only writes the overlay words
                                // it does not leave at the span's unset value.
                                if (words[word] != span.Unset)
                                {
                                    Words[word] = words[word];
                                    _suppliers[word] = origins[word];
                                }
                            }
                        }
                    }
                }

                _base.Add(record);
            }

            /// <summary>
            /// The typed entry of the merged words.
            /// </summary>
            public LayoutEntry ToEntry(MissionFileTransformer codec, (short Group, short Condition)? group)
            {
                var variations = _variations.Select(variation => new LayoutVariation(
                    new MsnRecordId(Row, variation.Index),
                    variation.Words[1],
                    codec.Record(Row, variation.Words),
                    SetWords(variation.Words),
                    variation.Pick)).ToList();
                // Presence uses only the picks of base records.
                var presence = MissionLayout.Presence(Condition, group, _picks);

                return codec.Record(Row, Words) switch
                {
                    MapPoint22 mapPoint => new LayoutEntry<MapPoint22>(Row, Guid, _records, _base, mapPoint, _suppliers, presence, variations),
                    Heading10 flow => new LayoutEntry<Heading10>(Row, Guid, _records, _base, flow, _suppliers, presence, variations),
                    WaypointGroup sync => new LayoutEntry<WaypointGroup>(Row, Guid, _records, _base, sync, _suppliers, presence, variations),
                    TriggerArea12 trigger => new LayoutEntry<TriggerArea12>(Row, Guid, _records, _base, trigger, _suppliers, presence, variations),
                    MissionAction82 primitive => new LayoutEntry<MissionAction82>(Row, Guid, _records, _base, primitive, _suppliers, presence, variations),
                    ActionTimer30 timer => new LayoutEntry<ActionTimer30>(Row, Guid, _records, _base, timer, _suppliers, presence, variations),
                    MechRosterEntry144 mech => new LayoutEntry<MechRosterEntry144>(Row, Guid, _records, _base, mech, _suppliers, presence, variations),
                    FlyerRosterEntry102 flyer => new LayoutEntry<FlyerRosterEntry102>(Row, Guid, _records, _base, flyer, _suppliers, presence, variations),
                    BaseRosterEntry62 baseRoster => new LayoutEntry<BaseRosterEntry62>(Row, Guid, _records, _base, baseRoster, _suppliers, presence, variations),
                    MissionOrder22 order => new LayoutEntry<MissionOrder22>(Row, Guid, _records, _base, order, _suppliers, presence, variations),
                    MissionGroup164 squad => new LayoutEntry<MissionGroup164>(Row, Guid, _records, _base, squad, _suppliers, presence, variations),
                    _ => throw new InvalidOperationException($"Row {Row} is not keyed by GUID."),
                };
            }

            /// <summary>
            /// The words a variation would set: the whole record on a replacing row, otherwise the
            /// overlay words it does not leave unset.
            /// </summary>
            private IReadOnlyList<int> SetWords(short[] words) =>
                MergeRules.Replaces(Row)
                    ? Enumerable.Range(0, Row == RouteRow ? 5 : words.Length).ToList()
                    : MergeRules.Overlay(Row)
                        .SelectMany(span => Enumerable.Range(span.First, span.Count)
                            .Where(word => words[word] != span.Unset))
                        .ToList();
        }
    }

    /// <summary>
    /// One reference to a condition and its operator; -1 is the null value.
    /// </summary>
    public class CounterPair
    {
        /// <summary>
        /// -1 means no reference and no operator.
        /// </summary>
        public short CounterRef { get; set; } = -1;

        public short Op { get; set; } = -1;
    }

    /// <summary>
    /// One patch of the mission header.
    /// </summary>
    public class MissionSettingsPatch
    {
        /// <summary>
        /// Word 0 is the condition, words 1 to 10 are the header, and words from 11 on follow the
        /// header words.
        /// </summary>
        public const int Words = 41;

        /// <summary>The first header word; word 0 is the patch's condition.</summary>
        public const int HeaderWordsStart = 1;

        /// <summary>
        /// The first word after the header words.
        /// </summary>
        public const int ClearListStart = 11;

        public short[] Data { get; set; } = new short[Words];

        /// <summary>
        /// The value a header word has when no patch sets it.
        /// </summary>
        public static short Unset(int word) => (short)(word == 0 ? 1 : 0);
    }
}
