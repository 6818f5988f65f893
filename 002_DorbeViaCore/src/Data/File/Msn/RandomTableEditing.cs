namespace DorbeVia.Core.Data.File.Msn;

using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;

public static class RandomTableEditing
{
    /// <summary>
    /// The rows.dat row the conditions are held in.
    /// </summary>
    private const int ConditionRow = 1;

    /// <summary>
    /// The rows.dat row of routes.
    /// </summary>
    private const int RouteRow = 8;

    /// <summary>
    /// The rows.dat row of HERCs.
    /// </summary>
    private const int MechRow = 12;

    /// <summary>
    /// The rows.dat row of flyers.
    /// </summary>
    private const int FlyerRow = 13;

    /// <summary>
    /// The rows.dat row of structures.
    /// </summary>
    private const int StructureRow = 14;

    /// <summary>
    /// The rows whose records carry a random table key.
    /// </summary>
    private static readonly int[] KeyRows = [6, 7, 8, 12, 13, 14, 15];

    /// <summary>
    /// The roll a table takes when every percent is whole.
    /// </summary>
    public const short PercentBound = 100;

    /// <summary>
    /// The roll a table takes when a percent has a decimal.
    /// </summary>
    public const short TenthBound = 1000;

    /// <summary>
    /// Why a table cannot be deleted while a record draws from it.
    /// </summary>
    public const string PickedFrom = "Records pick from it.";

    /// <summary>
    /// Why a table cannot be deleted while a record other than its options references it.
    /// </summary>
    public const string Referenced = "Records other than its options reference it.";

    /// <summary>
    /// The smallest bound the percents fit, never less than <see cref="PercentBound"/>.
    /// </summary>
    /// <param name="percents">one percent per option</param>
    public static short ChanceBound(System.Collections.Generic.IReadOnlyList<decimal> percents) =>
        Enumerable.All(percents, percent => percent % 1 == 0) ? PercentBound : TenthBound;

    /// <summary>
    /// Whether a condition is a random table.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="guid">a condition's number</param>
    public static bool IsTable(MissionDocument document, short guid) =>
        ConditionEditing.IndexOf(document, guid).HasValue &&
        ConditionEditing.Record(document, guid).Type == ConditionType.RandomTable;

    /// <summary>
    /// The random table a range belongs to, when the condition is a range under one.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="range">a condition's number</param>
    public static short? TableOfRange(MissionDocument document, short range)
    {
        // IndexOf is tested first, so Record is asked only for a number that exists.
        if (ConditionEditing.IndexOf(document, range).HasValue &&
            ConditionEditing.Record(document, range).Type == ConditionType.RandomRange &&
            ConditionEditing.ParentOf(document, range) is { Type: ConditionType.RandomTable } table)
        {
            return table.GUID;
        }

        return null;
    }

    /// <summary>
    /// Every random table, in its condition node's order.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    public static System.Collections.Generic.IReadOnlyList<short> Tables(
        MissionDocument document) => ConditionEditing.Records(document)
        .Where(record => record.Type == ConditionType.RandomTable && record.GUID != -1)
        .Select(record => record.GUID)
        .Distinct()
        .ToList();

    /// <summary>
    /// The table a condition is, its options, and why nothing is editable when one of the
    /// rules is broken; <see langword="null"/> when the condition is not a random table.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="guid">the table's condition number</param>
    public static RandomTable? Table(MissionDocument document, short guid)
    {
        if (!IsTable(document, guid))
        {
            return null;
        }

        MissionCondition14[] conditions = ConditionEditing.Records(document);
        MissionCondition14 table = ConditionEditing.Record(document, guid);
        // Other tables sharing this key form a pair with it.
        var others = Enumerable.ToList(
            conditions.Where(other => other.Type == ConditionType.RandomTable &&
                other.GUID != guid && other.FlagIndexOrRangeLower == table.FlagIndexOrRangeLower)
                .Select(other => other.GUID));
        var options = conditions.Where(range => range.Type == ConditionType.RandomRange &&
            TableOfRange(document, range.GUID) == guid).ToList();
        // a load tests the first of a pair, so a table behind it only ever answers when that
        // one rolled away
        bool behindPair = conditions.First(other => other.Type == ConditionType.RandomTable &&
            other.FlagIndexOrRangeLower == table.FlagIndexOrRangeLower).GUID == guid;
        // The reasons are tested in this order, so a repeated number hides every later one.
        string? whyPair = conditions.Count(other => other.GUID == guid) > 1
            ? "Its condition number is repeated in the file."
            : table.ComparisonOperand < 1
                ? "Its roll is below 1, so no load picks an option."
                : others.Count > 0 && behindPair
                    ? "A load that picks no option here picks from a second random table, so the pair is shown only."
                    : others.Count > 0
                        ? "A load picks from it only when the first random table of its pair picks no option, so the pair is shown only."
                        : options.Count == 0
                            ? "It has no options."
                            : null;
        var list = new System.Collections.Generic.List<RandomTableOption>();
        int row = 0;
        // each roll counts once, for the first option whose range covers it
        var covered = new bool[System.Math.Max((int)table.ComparisonOperand, 0)];
        foreach (MissionCondition14 range in options)
        {
            ConditionNamers namers = ConditionEditing.Namers(document, range.GUID);
            MsnRecordId? id = namers.Records.Count == 1 ? namers.Records[0] : null;
            // Only the first reason found is kept; once one is set, later options are not tested.
            // When the chain reaches WhyNoOption, id is always set, because only a single record
            // with no text gets past the two tests before it.
            whyPair ??= Enumerable.Count(conditions,
                    other => other.GUID == range.GUID) > 1
                ? "An option's condition number is repeated in the file."
                : namers.Records.Count == 0 && namers.Text.Count == 0
                    ? "An option of it is empty."
                    : namers.Records.Count != 1 || namers.Text.Count > 0
                        ? "An option of it is more than one thing."
                        : WhyNoOption(document, id!.Value, row);
            if (id is { } template)
            {
                // The table's kind is the row of its first single-record option. WhyNoOption then
                // refuses any later option from another row.
                row = row == 0 ? template.Row : row;
                int draws = 0;
                for (int r = 0; r < covered.Length; r++)
                {
                    // Range ends are read as ushort, so a negative lower end covers no roll and a
                    // negative upper end reaches the last one. Rolls at or past the bound are
                    // never counted, which is how an option written as bound..bound draws nothing.
                    if (!covered[r] && (ushort)range.FlagIndexOrRangeLower <= r &&
                        r <= (ushort)range.OperatorOrRangeUpperOrResult)
                    {
                        covered[r] = true;
                        draws++;
                    }
                }

                list.Add(new RandomTableOption(range.GUID, template, draws));
            }
        }

        string? whyFixed = whyPair;
        // The squad test runs only when no other reason stands.
        if (whyFixed == null && PickedBySquad(document, table.FlagIndexOrRangeLower))
        {
            whyFixed = "The player's squad picks from it, so it is shown only.";
        }

        return new RandomTable(guid, table.FlagIndexOrRangeLower, table.ComparisonOperand,
            table.ConditionRef, row, list, others, whyFixed);
    }

    /// <summary>
    /// Why an option cannot be shown.
    /// </summary>
    private static string? WhyNoOption(MissionDocument document, MsnRecordId record,
        int row) => record.Row switch
    {
        RouteRow => "Its options are routes, so it is shown only; a route's view edits " +
            "the waypoints of the option it shows.",
        MechRow or FlyerRow or StructureRow
            when document.RecordAt(record) is { GUID: -1 } option =>
            KeyOf(option) == -1
                ? (row == 0 || row == record.Row ? null : "Its options are of more than one kind.")
                : "An option of it picks from a random table of its own.",
        _ => "An option of it is not a HERC, flyer, structure or ground vehicle.",
    };

    /// <summary>
    /// What the options are worth in percents, to a tenth, in the order they are read: each
    /// draws against the bound this table rolls down to, and the tenths left over by rounding
    /// down go to the largest remainders.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<decimal> Percents(RandomTable table)
    {
        // A bound below 1 is raised to 1 so the divisions below never divide by nought.
        int bound = System.Math.Max((int)table.Bound, 1);
        var counts = table.Options.Select(option => option.Draws).ToList();
        var tenths = counts.Select(count => count * 1000 / bound).ToList();
        // total is the drawn share of 1000 tenths, rounded half up, and the tenths lost by
        // flooring each option are handed out below. With bound 7 and draws 2, 2 and 3, the floors
        // are 285, 285 and 428, which make 998, while total is 1000. The two spare tenths go to
        // remainders 5 and 5 ahead of 4, giving 28.6%, 28.6% and 42.8%.
        int total = ((counts.Sum() * 2000) + bound) / (2 * bound);
        // On equal remainders the earlier option takes the spare tenth.
        foreach (int spare in Enumerable.Range(0, counts.Count)
            .OrderByDescending(at => counts[at] * 1000 % bound).ThenBy(at => at)
            .Take(System.Math.Max(total - tenths.Sum(), 0)))
        {
            tenths[spare]++;
        }

        return tenths.Select(tenth => (decimal)tenth / 10).ToList();
    }

    /// <summary>
    /// Whether the options keep the percents this table was read from exactly, so writing them
    /// changes nothing.
    /// </summary>
    public static bool Exact(RandomTable table) =>
        table.Bound > 0 && Enumerable.All(table.Options,
            option => option.Draws * 1000 % table.Bound == 0);

    /// <summary>
    /// Every record that picks with a key.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="key">a random table key</param>
    public static System.Collections.Generic.IReadOnlyList<MsnRecordId> Users(
        MissionDocument document, short key)
    {
        var users = new System.Collections.Generic.List<MsnRecordId>();
        foreach (int row in KeyRows)
        {
            var records = MsnRows.Get(document.Mission, row);
            for (int at = 0; at < records.Length; at++)
            {
                if (records.GetValue(at) is MapObject record &&
                    KeyOf(record) == key)
                {
                    users.Add(new MsnRecordId(row, at));
                }
            }
        }

        return users;
    }

    /// <summary>
    /// The record under a row + GUID that holds its key: the one that picks, nothing when more
    /// than one does, and the first of its layout entry when none does.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    public static MsnRecordId? KeyRecord(MissionDocument document, int row, short guid)
    {
        // A row + GUID can have several records, and the one holding a key is the picker. Two or
        // more pickers give null, which WhyNoTables reports. With none, the layout entry's first
        // record takes the key, and no entry gives null.
        var live = Enumerable.Where(RecordsOf(document, row, guid).ToList(),
            id => KeyOf(document.RecordAt(id)) != -1).ToList();
        if (live.Count > 0)
        {
            return live.Count == 1 ? live[0] : null;
        }

        return document.Layout.Entry(row, guid)?.Records[0];
    }

    /// <summary>
    /// The random table a row + GUID picks from.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    public static short? TableOf(MissionDocument document, int row, short guid)
    {
        if (KeyRecord(document, row, guid) is not { } id)
        {
            return null;
        }

        short key = KeyOf(document.RecordAt(id));
        // When paired tables share a key, the first in condition order is returned.
        return key == -1
            ? null
            : ConditionEditing.Records(document).FirstOrDefault(record =>
                record.Type == ConditionType.RandomTable &&
                record.FlagIndexOrRangeLower == key)?.GUID;
    }

    /// <summary>
    /// The pick a record makes in the layout, among its entry's presence and variations;
    /// <see langword="null"/> when it makes none.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="record">the record's rows.dat item</param>
    public static LayoutPick? PickOf(MissionDocument document, MsnRecordId record) =>
        record.Row is >= 6 and <= 16 &&
            document.RecordAt(record) is { GUID: not -1 } body &&
            document.Layout.Entry(record.Row, body.GUID) is { } entry
        ? entry.Presence.Picks.Concat(entry.Variations.Select(variation => variation.Pick)
            .OfType<LayoutPick>()).FirstOrDefault(pick => pick.User == record)
        : null;

    /// <summary>
    /// Why a HERC's, flyer's or structure's table is not set here.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    public static string? WhyNoTables(MissionDocument document, int row, short guid) =>
        row is < MechRow or > StructureRow
            ? "Only HERCs, flyers, structures and ground vehicles pick from a random table here."
            : document.Layout.Entry(row, guid) == null
                ? "It is not in the mission."
                : RosterDeletion.Check(document, row, guid).InSquad
                    ? "A squad HERC's random table is not set here."
                    : KeyRecord(document, row, guid).HasValue
                        ? null
                        : "More than one of its records picks at random.";

    /// <summary>
    /// Why a record cannot be set to pick from a table: the table must be editable and its
    /// options of the record's kind.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    /// <param name="table">a random table's number</param>
    public static string? WhyNoTable(MissionDocument document, int row, short guid, short table)
    {
        string? body = WhyNoTables(document, row, guid);
        if (body != null)
        {
            return body;
        }

        if (Table(document, table) is not { } read)
        {
            return $"Condition {table} is not a random table.";
        }

        string? why = read.WhyFixed;
        // A record may pick only from a table whose options are of its own row.
        return why != null || read.Row == row
            ? why
            : $"Its options are {KindOf(read.Row)}s.";
    }

    /// <summary>
    /// Why a record cannot stop picking and take one of its table's options for good.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    /// <param name="range">an option condition's number</param>
    public static string? WhyNoFixed(MissionDocument document, int row, short guid, short range)
    {
        string? body = WhyNoTables(document, row, guid);
        if (body != null)
        {
            return body;
        }

        if (TableOf(document, row, guid) is not { } table ||
            Table(document, table) is not { } read)
        {
            return "It picks from no random table.";
        }

        return read.WhyFixed ?? (read.Options.All(option => option.Range != range)
            ? $"Condition {range} is not one of its options."
            : null);
    }

    /// <summary>
    /// Why an option's template cannot be edited through a record: the record must pick from
    /// an editable table and the template be one of its options.
    /// </summary>
    public static string? WhyNoOptionEdit(MissionDocument document, int row, short guid,
        MsnRecordId template) => TableOf(document, row, guid) is { } table &&
            Table(document, table) is { } read
            ? read.WhyFixed ?? (read.Options.All(option => option.Template != template)
                ? "That record is not an option of its random table."
                : null)
            : "It picks from no random table.";

    /// <summary>
    /// Why the percents cannot be written to the table: there is one per option, each 0% to
    /// 100% and taking one decimal at most, and together at most 100%.
    /// </summary>
    public static string? WhyNoChances(MissionDocument document, short table,
            System.Collections.Generic.IReadOnlyList<decimal> percents) =>
        Table(document, table) is not { } read
            ? $"Condition {table} is not a random table."
            : read.WhyFixed is { } why
                ? why
                : percents.Count != read.Options.Count
                    ? $"It has {read.Options.Count} options."
                    : percents.Any(percent => percent < 0 || percent > 100)
                        ? "A chance is 0% to 100%."
                        : percents.Any(percent => decimal.Round(percent, 1) != percent)
                            ? "A chance takes one decimal at most."
                            : Enumerable.Sum(percents) > 100
                                ? "The chances add up to more than 100%."
                                : null;

    /// <summary>
    /// Why an option cannot be added.
    /// </summary>
    public static string? WhyNoAdd(MissionDocument document, short table) =>
        Table(document, table) is not { } read
            ? $"Condition {table} is not a random table."
            : read.WhyFixed;

    /// <summary>
    /// Why an option cannot be removed; a table keeps one.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    /// <param name="range">an option condition's number</param>
    public static string? WhyNoRemove(MissionDocument document, short table, short range) =>
        Table(document, table) is not { } read
            ? $"Condition {table} is not a random table."
            : read.WhyFixed is { } why
                ? why
                : read.Options.All(option => option.Range != range)
                    ? $"Condition {range} is not one of its options."
                    : read.Options.Count == 1
                        ? "A random table keeps at least one option."
                        : null;

    /// <summary>
    /// Why a table cannot be deleted: something picks from it, or something other than its
    /// options references it.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    public static string? WhyNoDelete(MissionDocument document, short table) =>
        Table(document, table) is not { } read
            ? $"Condition {table} is not a random table."
            : read.WhyFixed ??
                (Users(document, read.Key).Count > 0 ? PickedFrom
                    : Referencers(document, read).Any ? Referenced : null);

    /// <summary>
    /// The records and text that name a table's condition, other than its own options.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table</param>
    public static ConditionNamers Referencers(MissionDocument document, RandomTable table)
    {
        var ranges = Enumerable.ToHashSet(table.Options.Select(option => option.Range));
        // A table's own ranges name it through ConditionRef, so condition-row namers that are its
        // options are dropped. Any namer left blocks deletion.
        var bound = ConditionEditing.Namers(document, table.Guid);
        return new ConditionNamers(
            [.. bound.Records.Where(id =>
                id.Row != ConditionRow || !ranges.Contains(ConditionEditing.Records(document)[id.Index].GUID))],
            bound.Text);
    }

    /// <summary>
    /// Makes a record pick at random from a new table whose one option is a copy of what the
    /// record shows now, drawing every roll of <see cref="PercentBound"/>.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    /// <param name="table">the new table's condition number</param>
    public static MsnEdit CreateTable(MissionDocument document, int row, short guid,
        out short table)
    {
        string? why = WhyNoTables(document, row, guid);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        // WhyNoTables passes only when KeyRecord has a value.
        MsnRecordId keyRecord = KeyRecord(document, row, guid)!.Value;
        // The template copies what the record shows now: the shown record of its layout pick when
        // it has one, else the key record itself.
        MapObject template = (MapObject)MsnRows.CopyRecord(
            document.RecordAt(PickOf(document, keyRecord)?.Shown?.Record ?? keyRecord));
        // The key is taken before the change, past every key the tables and records hold.
        short key = NewKey(document);
        short created = -1;
        var edit = document.Change(() =>
        {
            // The table goes in first so its number is known for the range's ConditionRef.
            document.Append(ConditionRow, new MissionCondition14
            {
                ConditionRef = -1, Type = ConditionType.RandomTable,
                FlagIndexOrRangeLower = key, ComparisonOperand = PercentBound,
            }, out created);
            // One range over 0..99 draws every roll of PercentBound, so the only option is always
            // picked.
            document.Append(ConditionRow, new MissionCondition14
            {
                ConditionRef = created, Type = ConditionType.RandomRange,
                FlagIndexOrRangeLower = 0, OperatorOrRangeUpperOrResult = PercentBound - 1,
            }, out short option);
            MakeTemplate(template, option);
            // The key is written before the insert, because the insert moves the record off
            // keyRecord.Index.
            document.RewriteAt<MapObject>(row, keyRecord.Index,
                record => SetKey(record, key));
            // Inserting at the record's index puts the template ahead of the record.
            document.Insert(row, keyRecord.Index, template);
        });
        table = created;
        return edit;
    }

    /// <summary>
    /// Makes a record pick at random from another table, moving that table's options that
    /// stand after the record ahead of it. The old table goes too when it still is what
    /// <see cref="CreateTable"/> made of the record and nothing else uses it.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    /// <param name="table">the new table's condition number</param>
    public static MsnEdit SetTable(MissionDocument document, int row, short guid, short table)
    {
        string? why = WhyNoTable(document, row, guid, table);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        MsnRecordId keyRecord = KeyRecord(document, row, guid)!.Value;
        // The old table is found before the key is rewritten, because afterwards the record no
        // longer leads to it.
        short? before = TableOf(document, row, guid);
        // Whether the old table is still what CreateTable left is settled before anything moves.
        bool unedited = before is { } shown && Table(document, shown) is { } old &&
            Unedited(document, old, document.RecordAt(keyRecord));
        RandomTable read = Table(document, table)!;
        return document.Change(() =>
        {
            document.RewriteAt<MapObject>(row, keyRecord.Index,
                record => SetKey(record, read.Key));
            // the options after the record are taken out last to first, so the earlier
            // indexes hold, and put back in order ahead of it
            var stale = read.Options.Select(option => option.Template)
                .Where(id => id.Index > keyRecord.Index).OrderByDescending(id => id.Index).ToList();
            // kept is read before anything is removed and is reversed into ascending index, so the
            // options come back in their former order. Every stale index lies past
            // keyRecord.Index, so inserting at keyRecord.Index + at puts them directly ahead of
            // the record, which moves down by their count.
            var kept = stale.Select(id => document.RecordAt(id)).Reverse().ToList();
            foreach (MsnRecordId id in stale)
            {
                document.RemoveAt(row, id.Index);
            }

            for (int at = 0; at < kept.Count; at++)
            {
                document.Insert(row, keyRecord.Index + at, kept[at]);
            }

            // This runs after the key changed, so when WhyNoDelete checks, the record no longer
            // counts among the old table's users.
            if (before is { } gone && gone != table && unedited)
            {
                DeleteIfUnedited(document, gone);
            }
        });
    }

    /// <summary>
    /// Makes a record stop picking: it takes the fields of the option's template and drops its
    /// key. The table goes too when it still is what <see cref="CreateTable"/> made of the
    /// record and nothing else uses it.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">the record's GUID</param>
    /// <param name="range">an option condition's number</param>
    public static MsnEdit SetFixed(MissionDocument document, int row, short guid, short range)
    {
        string? why = WhyNoFixed(document, row, guid, range);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        MsnRecordId keyRecord = KeyRecord(document, row, guid)!.Value;
        short table = TableOf(document, row, guid)!.Value;
        RandomTable read = Table(document, table)!;
        // The chosen template is read before the change, while its index still holds.
        MapObject kept = document.RecordAt(read.Options.First(option =>
            option.Range == range).Template);
        bool unedited = Unedited(document, read, document.RecordAt(keyRecord));
        return document.Change(() =>
        {
            document.RewriteAt<MapObject>(row, keyRecord.Index, record =>
            {
                CopyPayload(kept, record);
                // The key is cleared after the payload lands, so DeleteIfUnedited finds no user
                // left in this record.
                SetKey(record, -1);
            });
            if (unedited)
            {
                DeleteIfUnedited(document, table);
            }
        });
    }

    /// <summary>
    /// Adds an option to a random table, a copy of another option's template placed after it.
    /// The new option takes an even share of the whole, and the options already there shrink
    /// in proportion.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    /// <param name="copyOf">the option whose template is copied</param>
    /// <param name="range">the new option's condition number</param>
    public static MsnEdit AddOption(MissionDocument document, short table, short copyOf,
        out short range)
    {
        string? why = WhyNoAdd(document, table);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        RandomTable read = Table(document, table)!;
        RandomTableOption copied = read.Options.FirstOrDefault(option => option.Range == copyOf) ??
            throw new System.InvalidOperationException(
                $"Condition {copyOf} is not one of its options.");
        // The percents are whole tenths, so multiplying by ten is exact.
        var tenths = Percents(read).Select(percent => (int)(percent * 10)).ToList();
        int count = tenths.Count;
        int total = tenths.Sum();
        // Each old option keeps count/(count+1) of its tenths and the new one takes
        // total/(count+1), so the sum stays at total. With 60% and 40%, the exact tenths 400,
        // 266.67 and 333.33 floor to 400, 266 and 333. The spare tenth goes to the largest
        // remainder, giving 40%, 26.7% and 33.3%.
        var percents = Share(
            [.. tenths.Select(tenth => (decimal)tenth * count / (count + 1)),
                (decimal)total / (count + 1)],
            total);
        MapObject template = (MapObject)MsnRows.CopyRecord(document.RecordAt(copied.Template));
        short created = -1;
        var edit = document.Change(() =>
        {
            // The range gets its rolls from WriteChances below.
            document.Append(ConditionRow, new MissionCondition14
            {
                ConditionRef = table,
                Type = ConditionType.RandomRange,
            }, out created);
            MakeTemplate(template, created);
            // The copy stands right after the template it copies.
            document.Insert(read.Row, copied.Template.Index + 1, template);
            // The new range was appended at the end of the condition row, so it is read last and
            // takes the last run of rolls, wherever its template stands.
            WriteChances(document, table,
                [.. read.Options.Select(other => other.Range), created], percents);
        });
        range = created;
        return edit;
    }

    /// <summary>
    /// Removes an option from a random table, handing its chance to the others: each takes a
    /// share in proportion to what it had, and when the others had nothing they split it
    /// evenly.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    /// <param name="range">an option condition's number</param>
    public static MsnEdit RemoveOption(MissionDocument document, short table, short range)
    {
        string? why = WhyNoRemove(document, table, range);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        RandomTable read = Table(document, table)!;
        var tenths = Percents(read).Select(percent => (int)(percent * 10)).ToList();
        // at indexes both the options and the tenths, which share the read order.
        int at = read.Options.ToList().FindIndex(option => option.Range == range);
        int removed = tenths[at];
        int total = tenths.Sum();
        tenths.RemoveAt(at);
        int rest = tenths.Sum();
        // The removed option's tenths go to the others in proportion to what they hold, so
        // removing the last of 50%, 30% and 20% gives 62.5% and 37.5%. When the others hold
        // nothing they split it evenly. WhyNoRemove leaves at least one other option, so that
        // count is never nought.
        var percents = Share(tenths
            .Select(tenth => rest > 0
                ? tenth + (decimal)removed * tenth / rest
                : tenth + (decimal)removed / tenths.Count)
            .ToList(), total);
        var kept = Enumerable.ToList(Enumerable.Select(Enumerable.Where(read.Options,
            option => option.Range != range), option => option.Range));
        return document.Change(() =>
        {
            // The template is removed by its index as read before the change.
            document.RemoveAt(read.Row, read.Options[at].Template.Index);
            document.Remove(ConditionRow, range);
            WriteChances(document, table, kept, percents);
        });
    }

    /// <summary>
    /// Writes the percents back into the ranges, in the order the options are shown, as one
    /// unbroken run from nought; the roll is <see cref="PercentBound"/>, or
    /// <see cref="TenthBound"/> when a percent has a decimal.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    /// <param name="percents">one percent per option</param>
    public static MsnEdit SetChances(MissionDocument document, short table,
        System.Collections.Generic.IReadOnlyList<decimal> percents)
    {
        string? why = WhyNoChances(document, table, percents);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        var ranges = Enumerable.ToList(Enumerable.Select(Table(document, table)!.Options,
            option => option.Range));
        return document.Change(() => WriteChances(document, table, ranges, percents));
    }

    /// <summary>
    /// Deletes a random table with its options' templates and ranges.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    public static MsnEdit DeleteTable(MissionDocument document, short table)
    {
        string? why = WhyNoDelete(document, table);
        if (why != null)
        {
            throw new System.InvalidOperationException(why);
        }

        RandomTable read = Table(document, table)!;
        return document.Change(() => Delete(document, read));
    }

    /// <summary>
    /// Why a field of a HERC, flyer or structure cannot be edited on the template it picks:
    /// the field must be a template's, and the template's table editable.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="field">a catalogue field</param>
    /// <param name="guid">the record's GUID</param>
    public static string? WhyNoTemplateField(MissionDocument document, MsnField field,
        short guid)
    {
        if (field.Row is < MechRow or > StructureRow ||
            document.Layout.Entry(field.Row, guid) == null)
        {
            return "It is not a HERC, flyer or structure in the mission.";
        }

        if (document.TemplateOf(field, guid) is not { } template)
        {
            return "That field is its own, not a template's.";
        }

        // A template's ConditionRef is its option range, from which TableOfRange finds the table.
        // Other kinds give -1, which finds none.
        short refer = document.RecordAt(template) switch
        {
            MechRosterEntry144 mech => mech.ConditionRef,
            FlyerRosterEntry102 flyer => flyer.ConditionRef,
            BaseRosterEntry62 structure => structure.ConditionRef,
            _ => -1,
        };
        return TableOfRange(document, refer) is { } table &&
            Table(document, table) is { WhyFixed: null }
            ? null
            : "The table it picks from is shown only.";
    }

    /// <summary>
    /// The next random table key past every one the mission's tables and records use.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    public static short NewKey(MissionDocument document)
    {
        var taken = ConditionEditing.Records(document)
            .Where(record => record.Type == ConditionType.RandomTable)
            .Select(record => record.FlagIndexOrRangeLower).ToList();
        foreach (int row in KeyRows)
        {
            taken.AddRange(MsnRows.Get(document.Mission, row).Cast<MapObject>()
                .Select(KeyOf));
        }

        // Records with no key add -1, and an empty list also gives -1, so the first key is 0; keys
        // 3 and 7 give 8. Taking the larger of this and 0 keeps a new key non-negative when every
        // key is below -1.
        short highest = taken.DefaultIfEmpty((short)-1).Max();
        // Past short.MaxValue the next key would overflow, so the call throws instead.
        return highest == short.MaxValue
            ? throw new System.InvalidOperationException(
                $"The random table keys already reach {short.MaxValue}.")
            : (short)System.Math.Max(highest + 1, 0);
    }

    /// <summary>
    /// The records of a row that carry a GUID.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="row">a rows.dat number</param>
    /// <param name="guid">a record's GUID</param>
    private static System.Collections.Generic.IEnumerable<MsnRecordId> RecordsOf(
        MissionDocument document, int row, short guid)
    {
        var records = MsnRows.Get(document.Mission, row);
        for (int at = 0; at < records.Length; at++)
        {
            if (records.GetValue(at) is MapObject record && record.GUID == guid)
            {
                yield return new MsnRecordId(row, at);
            }
        }
    }

    /// <summary>
    /// Whether a HERC of the player's squad picks from a table.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="key">a random table key</param>
    private static bool PickedBySquad(MissionDocument document, short key) =>
        SquadRoster.Squad(document) != -1 && Users(document, key).Any(id => id.Row == MechRow &&
            document.RecordAt(id) is { GUID: not -1 } record &&
            RosterDeletion.Check(document, MechRow, record.GUID).InSquad);

    /// <summary>
    /// A record's random table key, or -1 for a kind that has none.
    /// </summary>
    private static short KeyOf(MapObject record) => record switch
    {
        MapPoint22 { RandomTableKey: var key } => key,
        Heading10 { RandomTableKey: var key } => key,
        WaypointGroup { RandomTableKey: var key } => key,
        MechRosterEntry144 { RandomTableKey: var key } => key,
        FlyerRosterEntry102 { RandomTableKey: var key } => key,
        BaseRosterEntry62 { RandomTableKey: var key } => key,
        MissionOrder22 { RandomTableKey: var key } => key,
        _ => -1,
    };

    /// <summary>
    /// Sets the random table key of a HERC, flyer or structure.
    /// </summary>
    private static void SetKey(MapObject record, short key)
    {
        switch (record)
        {
            case MechRosterEntry144 { } v:
                v.RandomTableKey = key;
                break;
            case FlyerRosterEntry102 { } v:
                v.RandomTableKey = key;
                break;
            case BaseRosterEntry62 { } v:
                v.RandomTableKey = key;
                break;
            default:
                throw new System.InvalidOperationException(
                    $"A {record.GetType().Name}'s random table key is not set here.");
        }
    }

    /// <summary>
    /// Makes a record an option's template: no GUID, no key, and the option's range as its
    /// condition.
    /// </summary>
    private static void MakeTemplate(MapObject record, short range)
    {
        // SetKey throws for any other kind before the switch is reached.
        record.GUID = -1;
        SetKey(record, -1);
        switch (record)
        {
            case MechRosterEntry144 v:
                v.ConditionRef = range;
                break;
            case FlyerRosterEntry102 v:
                v.ConditionRef = range;
                break;
            case BaseRosterEntry62 v:
                v.ConditionRef = range;
                break;
            default:
                throw new System.InvalidOperationException(
                    $"A {record.GetType().Name} is not a template the editor makes.");
        }
    }

    /// <summary>
    /// Copies a record's type, placement, weapons and actions into another of its kind,
    /// leaving its GUID, key and condition reference alone.
    /// </summary>
    private static void CopyPayload(MapObject from, MapObject to)
    {
        switch (from, to)
        {
            case (MechRosterEntry144 source, MechRosterEntry144 destination):
                CopyMechPayload(source, destination);
                break;
            case (FlyerRosterEntry102 source, FlyerRosterEntry102 destination):
                CopyFlyerPayload(source, destination);
                break;
            case (BaseRosterEntry62 source, BaseRosterEntry62 destination):
                CopyBasePayload(source, destination);
                break;
            default:
                throw new System.InvalidOperationException(
                    $"A {from.GetType().Name}'s payload is not copied into a {to.GetType().Name}.");
        }
    }

    private static void CopyMechPayload(MechRosterEntry144 source,
        MechRosterEntry144 destination)
    {
        destination.AiRadarActive = source.AiRadarActive;
        destination.AiCruiseSpeed = source.AiCruiseSpeed;
        // The arrays are cloned so the two records do not share them afterwards.
        destination.DeadZone = (short[])source.DeadZone.Clone();
        destination.TypeIndex = source.TypeIndex;
        destination.WeaponRefs = (short[])source.WeaponRefs.Clone();
        destination.PositionRef = source.PositionRef;
        destination.HeadingRef = source.HeadingRef;
        destination.OutOfActionReport = (short[])source.OutOfActionReport.Clone();
        destination.WeaponSecondary = (short[])source.WeaponSecondary.Clone();
        destination.Constant2 = source.Constant2;
        destination.EngagementActionRef = source.EngagementActionRef;
        destination.DefeatActionRef = source.DefeatActionRef;
        destination.StartingCondition = source.StartingCondition;
    }

    private static void CopyFlyerPayload(FlyerRosterEntry102 source,
        FlyerRosterEntry102 destination)
    {
        destination.FlagSpan = (short[])source.FlagSpan.Clone();
        destination.PositionRef = source.PositionRef;
        destination.HeadingRef = source.HeadingRef;
        destination.TypeIndex = source.TypeIndex;
        destination.OutOfActionReport = (short[])source.OutOfActionReport.Clone();
        destination.EngagementActionRef = source.EngagementActionRef;
        destination.DefeatActionRef = source.DefeatActionRef;
        destination.UnkVal_100 = source.UnkVal_100;
    }

    private static void CopyBasePayload(BaseRosterEntry62 source, BaseRosterEntry62 destination)
    {
        destination.TypeIndex = source.TypeIndex;
        destination.PositionRef = source.PositionRef;
        destination.HeadingRef = source.HeadingRef;
        destination.OutOfActionReport = (short[])source.OutOfActionReport.Clone();
        destination.EngagementActionRef = source.EngagementActionRef;
        destination.DefeatActionRef = source.DefeatActionRef;
        destination.StartingCondition = source.StartingCondition;
    }

    /// <summary>
    /// Rounds exact tenths down and hands what falls short of the total out one tenth each
    /// to the largest remainders, the earlier first on a tie; the result is in percents.
    /// </summary>
    /// <param name="exact">exact tenths for each option</param>
    /// <param name="total">what the exact tenths add up to</param>
    private static System.Collections.Generic.List<decimal> Share(
        System.Collections.Generic.IReadOnlyList<decimal> exact, int total)
    {
        // Since the exact values add up to total, the shortfall after flooring is less than the
        // number of options. A negative shortfall is clamped to nought.
        var tenths = exact.Select(value => (int)System.Math.Floor(value)).ToList();
        foreach (int spare in Enumerable.Range(0, exact.Count)
            .OrderByDescending(at => exact[at] - tenths[at]).ThenBy(at => at)
            .Take(System.Math.Max(total - tenths.Sum(), 0)).ToList())
        {
            tenths[spare]++;
        }

        return tenths.Select(tenth => (decimal)tenth / 10).ToList();
    }

    /// <summary>
    /// Removes a table's option templates, last first, then its ranges and the table itself.
    /// </summary>
    private static void Delete(MissionDocument document, RandomTable table)
    {
        // Templates go highest index first, so each removal leaves the indexes still to come
        // valid.
        foreach (RandomTableOption option in table.Options
            .OrderByDescending(option => option.Template.Index))
        {
            document.RemoveAt(option.Template.Row, option.Template.Index);
        }

        foreach (RandomTableOption option in table.Options)
        {
            document.Remove(ConditionRow, option.Range);
        }

        // The table goes last, after everything that names it as a parent.
        document.Remove(ConditionRow, table.Guid);
    }

    /// <summary>
    /// Deletes a table when nothing stands in the way.
    /// </summary>
    private static void DeleteIfUnedited(MissionDocument document, short table)
    {
        // WhyNoDelete is asked again inside the change, so it sees the keys as already rewritten.
        if (WhyNoDelete(document, table) == null)
        {
            Delete(document, Table(document, table)!);
        }
    }

    /// <summary>
    /// Whether a table with one option and nothing left over is still what picking started
    /// from: the record holds its only option's fields.
    /// </summary>
    private static bool Unedited(MissionDocument document, RandomTable table, MapObject record)
    {
        // Only a table shaped as CreateTable leaves it counts: one option, no Leftover and
        // Requires at -1.
        if (table.Requires != -1 || table.Options.Count != 1 || table.Leftover != 0 ||
            document.RecordAt(table.Options[0].Template) is not { } template)
        {
            return false;
        }

        // reference is the record with the template's payload laid over it. When the two are
        // equal, the record shows exactly that template's fields.
        var reference = (MapObject)MsnRows.CopyRecord(record);
        CopyPayload(template, reference);
        return MsnRows.SameRecord(reference, record);
    }

    /// <summary>
    /// Writes the table's roll and each range's share of it.
    /// </summary>
    /// <param name="document">the decoded mission</param>
    /// <param name="table">a random table's number</param>
    /// <param name="ranges">each option's range in the order its percent takes</param>
    /// <param name="percents">one percent per range, in that order</param>
    private static void WriteChances(MissionDocument document, short table,
        System.Collections.Generic.IReadOnlyList<short> ranges,
        System.Collections.Generic.IReadOnlyList<decimal> percents)
    {
        // Whole percents keep the roll at 100; one tenth anywhere moves the whole table to 1000.
        // An empty list counts as whole.
        short bound = ChanceBound(percents);
        // The table and each range are rewritten only where a value differs.
        if (ConditionEditing.Record(document, table).ComparisonOperand != bound)
        {
            document.Rewrite<MissionCondition14>(ConditionRow,
                ConditionEditing.IndexOf(document, table)!.Value,
                record => record.ComparisonOperand = bound);
        }

        int add = 0;
        for (int at = 0; at < ranges.Count; at++)
        {
            // A percent becomes a count of rolls out of the bound: 26.7% of 1000 is 267 and 40% of
            // 100 is 40. The percents add to 100% at most, so add never passes the bound.
            int tenths = (int)(percents[at] * bound / 100);
            // An option with no rolls is written as bound..bound, a roll the table never makes. It
            // keeps its range condition but draws nothing. With bound 100, percents 25, 0 and 75
            // give 0–24, 100–100 and 25–99.
            short low = (short)(tenths > 0 ? add : bound);
            short high = (short)(tenths > 0 ? add + tenths - 1 : bound);
            add += tenths;
            MissionCondition14 read = ConditionEditing.Record(document, ranges[at]);
            if (read.FlagIndexOrRangeLower != low || read.OperatorOrRangeUpperOrResult != high)
            {
                document.Rewrite<MissionCondition14>(ConditionRow,
                    ConditionEditing.IndexOf(document, ranges[at])!.Value, range =>
                {
                    range.FlagIndexOrRangeLower = low;
                    range.OperatorOrRangeUpperOrResult = high;
                });
            }
        }
    }

    /// <summary>
    /// What the records of a row are called.
    /// </summary>
    private static string KindOf(int row) => row switch
    {
        MechRow => "HERC",
        FlyerRow => "flyer",
        StructureRow => "structure",
        RouteRow => "route",
        _ => "record",
    };
}
