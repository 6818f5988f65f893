namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The objectives a mission is judged by: creating and deleting them, their required flag,
/// condition, subject, route, failure text and the campaign variable changes they carry.
/// </summary>
public static class ObjectiveEditing
{
    // The objectives row.
    private const int Row = 17;

    // The rows an objective's route and its subject refer to.
    private const int RouteRow = 8;
    private const int MechRow = 12;
    private const int FlyerRow = 13;
    private const int BaseRow = 14;
    private const int GroupRow = 16;

    // The values of an objective's required flag and of a new objective's condition code.
    public const short Mandatory = 1;
    /// <summary>
    /// Failure is the Required value of an objective that is not mandatory. Lost is the condition
    /// code Create gives a new objective, not a Required value.
    /// </summary>
    public const short Failure = 0;
    public const short Lost = 1;

    // The condition code that ends the objective when its route is used up.
    public const short OrderComplete = 0;

    // The subject kinds.
    public const short GroupSubject = 0;
    public const short HercSubject = 1;
    public const short FlyerSubject = 2;
    public const short StructureSubject = 3;

    // The number of campaign variable changes an objective holds.
    public const int Pairs = 10;

    // The operations a campaign variable change can apply.
    public const short CounterSet = 4;
    public const short CounterClear = 5;
    public const short CounterIncrement = 6;
    public const short CounterDecrement = 7;

    // The number of campaign variables.
    public const int Counters = 1_000;

    // Whether the condition code is one that tests the objective's subject.
    public static bool TestsSubject(short code) =>
        code is not (3 or 4 or 9 or 10);

    /// <summary>
    /// Throws when there is no objectives array, when the index is out of range or when the entry
    /// is null. Write calls it only for this check.
    /// </summary>
    public static MissionObjective58 Record(MissionDocument document, int record) =>
        document.Mission.Objectives is { } objectives && record >= 0 && record < objectives.Length
            && objectives[record] is { } objective
            ? objective
            : throw new InvalidOperationException($"There is no objective record {record}.");

    /// <summary>
    /// This is one past the last pair that has either field set, so gaps below it count as filled.
    /// With pairs 0 and 3 set it returns 4, and with none set it returns 0.
    /// </summary>
    public static int FilledPairs(MissionObjective58 objective) =>
        Array.FindLastIndex(objective.Pairs,
            pair => pair.CounterRef != MissionLayout.Unset || pair.Op != MissionLayout.Unset) + 1;

    /// <summary>
    /// A truncated objectives tail is checked first, then the subject, then whether there is room
    /// for three text lines.
    /// </summary>
    public static string? WhyNoCreate(MissionDocument document, short kind, short subject) =>
        document.Mission.TruncatedRow17Tail is not null
            ? "The mission file ends inside its objectives."
            : WhyNoSubject(document, kind, subject) is { } why
                ? why
                : MissionTextEditing.WhyNoLines(document, 3);

    // A new objective on the given subject, required, with three empty failure text lines.
    public static MsnEdit Create(MissionDocument document, short kind, short subject,
        out int record)
    {
        if (WhyNoCreate(document, kind, subject) is { } why)
            throw new InvalidOperationException(why);
        // The three ids are text, text + 1 and text + 2, and TextRef keeps only the first. Both
        // the ids and the line count are taken before Change, and CheckLines is given that earlier
        // count.
        short text = MissionTextEditing.NewIds(document, 3);
        int lines = MissionTextEditing.Lines(document);
        // The new record's index is the number of objectives before the append. A mission with no
        // objectives array gives 0.
        int appended = (document.Mission.Objectives
            ?? []).Length;
        MsnEdit edit = document.Change(() =>
        {
            document.AppendText(Enumerable.Range(0, 3)
                .Select(line => MissionTextEditing.Entry((short)(text + line), string.Empty)));
            document.AppendUnkeyed(Row, new MissionObjective58
            {
                ConditionRef = MissionLayout.Unset,
                Required = Mandatory,
                ConditionCode = Lost,
                SubjectKind = kind,
                SubjectRef = subject,
                PointRef = MissionLayout.Unset,
                RouteRef = MissionLayout.Unset,
                TextRef = text,
                PairCount = 0,
                Pairs = Enumerable.Range(0, Pairs).Select(_ => new CounterPair()).ToArray(),
            });
            MissionTextEditing.CheckLines(document, lines);
        });
        record = appended;
        return edit;
    }

    /// <summary>
    /// The record is not checked here. Delete calls Record, which throws for a missing one.
    /// </summary>
    public static string? WhyNoDelete(MissionDocument document, int record) =>
        document.Mission.TruncatedRow17Tail is null
            ? null
            : "The mission file ends inside its objectives.";

    // Removes the objective, the failure text no one else uses and its point if left behind.
    public static MsnEdit Delete(MissionDocument document, int record)
    {
        if (WhyNoDelete(document, record) is { } why)
            throw new InvalidOperationException(why);
        // The objective and its failure ids are read before Change, because the record is gone
        // once RemoveUnkeyed runs.
        MissionObjective58 objective = Record(document, record);
        IReadOnlyList<short> ids = MissionTextEditing.FailureIds(document.Text,
            objective.TextRef);
        return document.Change(() =>
        {
            // The record is removed before the text and the point are looked at, so the
            // objective's own references are already gone by then.
            document.RemoveUnkeyed(Row, record);
            MissionTextEditing.RemoveUnreferenced(document, [.. ids]);
            RouteEditing.RemoveLeftBehind(document, [objective.PointRef]);
        });
    }

    public static MsnEdit SetRequired(MissionDocument document, int record,
        bool mandatory) =>
        Write(document, record, objective =>
            objective.Required = mandatory ? Mandatory : Failure);

    // Choosing the order-complete condition for an objective with no route gives it the
    // route of its subject group's first order, if that route is in the mission.
    public static MsnEdit SetCondition(MissionDocument document, int record, short code)
    {
        // Code 5 is refused, as is anything outside 0 to 10.
        if (!Conditions.Contains(code))
            throw new ArgumentOutOfRangeException(nameof(code), code,
                "A condition is 0 to 4 or 6 to 10.");
        short route = MissionLayout.Unset;
        MissionObjective58 current = Record(document, record);
        // A route is filled in only for OrderComplete on an objective that has none. An existing
        // route is never replaced.
        if (code == OrderComplete && current.RouteRef == MissionLayout.Unset)
        {
            short group = SubjectGroup(document, current);
            // The route is taken only if the first order exists, has a route and that route is in
            // row 8. Otherwise only the code is written.
            if (group != MissionLayout.Unset
                && document.Layout.Entry<MissionOrder22>(GroupOrders.Orders(document, group)[0])
                    ?.Fields.RouteRef is short first
                && document.Layout.Entry(RouteRow, first) is not null)
                route = first;
        }
        return Write(document, record, objective =>
        {
            objective.ConditionCode = code;
            if (route != MissionLayout.Unset)
                objective.RouteRef = route;
        });
    }

    // The condition codes an objective can have.
    public static IReadOnlyList<short> Conditions { get; } =
        [0, 1, 2, 3, 4, 6, 7, 8, 9, 10];

    // The routes of the subject group's orders that are in the mission.
    public static IReadOnlyList<short> RouteChoices(MissionDocument document, int record)
    {
        // Unset routes and routes missing from row 8 are dropped. A route shared by several orders
        // is listed once.
        short group = SubjectGroup(document, Record(document, record));
        if (group == MissionLayout.Unset)
            return [];
        return [.. GroupOrders.Orders(document, group)
            .Select(order => document.Layout.Entry<MissionOrder22>(order)?.Fields.RouteRef
                ?? MissionLayout.Unset)
            .Where(route => route != MissionLayout.Unset
                && document.Layout.Entry(RouteRow, route) is not null)
            .Distinct()];
    }

    public static string? WhyNoAddPair(MissionDocument document, int record)
    {
        var objective = Record(document, record);
        // The limit is judged by FilledPairs, not by the stored PairCount.
        return FilledPairs(objective) >= Pairs
            ? $"It already lists {Pairs} campaign variable changes, the most it can hold."
            : null;
    }

    public static MsnEdit AddPair(MissionDocument document, int record)
    {
        if (WhyNoAddPair(document, record) is { } why)
            throw new InvalidOperationException(why);
        return Write(document, record, objective =>
        {
            // The new change goes into the first place after the last filled one. PairCount is
            // then recounted, so with 2 filled it becomes 3.
            CounterPair pair = objective.Pairs[FilledPairs(objective)];
            pair.CounterRef = NewPairCounter;
            pair.Op = NewPairOp;
            objective.PairCount = (short)FilledPairs(objective);
        });
    }

    // The variable is 0 to 999, the operation one of set, clear, +1 and -1.
    public static MsnEdit SetPair(MissionDocument document, int record, int slot,
        short counter, short op)
    {
        // Any slot below FilledPairs can be set, including an empty gap below the last filled one.
        if (slot < 0 || slot >= FilledPairs(Record(document, record)))
            throw new InvalidOperationException($"There is no campaign variable write {slot + 1}.");
        if (counter is < 0 or >= Counters)
            throw new ArgumentOutOfRangeException(nameof(counter), counter,
                $"A campaign variable is 0 to {Counters - 1}.");
        if (op is < CounterSet or > CounterDecrement)
            throw new ArgumentOutOfRangeException(nameof(op), op,
                "An operation is 4 (set), 5 (clear), 6 (+1) or 7 (-1).");
        return Write(document, record, objective =>
        {
            objective.Pairs[slot].CounterRef = counter;
            objective.Pairs[slot].Op = op;
        });
    }

    // The variable and operation a newly added change starts with.
    public const short NewPairCounter = 52;
    public const short NewPairOp = CounterIncrement;

    // The later changes move up, and the last filled one is cleared.
    public static MsnEdit RemovePair(MissionDocument document, int record, int slot)
    {
        // Example: with 4 filled, removing slot 1 moves slots 2 and 3 up to 1 and 2 and clears
        // slot 3, so PairCount becomes 3. Removing the last slot runs no loop and only clears it.
        int filled = FilledPairs(Record(document, record));
        if (slot < 0 || slot >= filled)
            throw new InvalidOperationException($"There is no campaign variable write {slot + 1}.");
        return Write(document, record, objective =>
        {
            for (int i = slot; i < filled - 1; i++)
            {
                objective.Pairs[i].CounterRef = objective.Pairs[i + 1].CounterRef;
                objective.Pairs[i].Op = objective.Pairs[i + 1].Op;
            }
            objective.Pairs[filled - 1].CounterRef = MissionLayout.Unset;
            objective.Pairs[filled - 1].Op = MissionLayout.Unset;
            objective.PairCount = (short)FilledPairs(objective);
        });
    }

    /// <summary>
    /// Only an objective without a failure text can be given one, and there must be room for three
    /// more lines.
    /// </summary>
    public static string? WhyNoText(MissionDocument document, int record) =>
        Record(document, record).TextRef == MissionLayout.Unset
            ? MissionTextEditing.WhyNoLines(document, 3)
            : "It has a failure text.";

    public static MsnEdit GiveText(MissionDocument document, int record)
    {
        if (WhyNoText(document, record) is { } why)
            throw new InvalidOperationException(why);
        short text = MissionTextEditing.NewIds(document, 3);
        int lines = MissionTextEditing.Lines(document);
        return document.Change(() =>
        {
            document.AppendText(Enumerable.Range(0, 3)
                .Select(line => MissionTextEditing.Entry((short)(text + line), string.Empty)));
            document.Rewrite(Row, record, (MissionObjective58 objective) =>
                objective.TextRef = text);
            MissionTextEditing.CheckLines(document, lines);
        });
    }

    // Only a group, a HERC or a structure in the mission can be a subject.
    public static string? WhyNoSubject(MissionDocument document, short kind, short subject)
    {
        // FlyerSubject is refused here, though SubjectGroup still reads it on objectives already
        // in the file.
        int? row = kind switch
        {
            GroupSubject => GroupRow,
            HercSubject => MechRow,
            StructureSubject => BaseRow,
            _ => null,
        };
        if (row is null)
            return "Only a group, a HERC or a structure can be an objective's subject.";
        return document.Layout.Entry(row.Value, subject) is null
            ? "It is not in the mission."
            : null;
    }

    public static MsnEdit SetSubject(MissionDocument document, int record,
        short kind, short subject)
    {
        if (WhyNoSubject(document, kind, subject) is { } why)
            throw new InvalidOperationException(why);
        return Write(document, record, objective =>
        {
            objective.SubjectKind = kind;
            objective.SubjectRef = subject;
        });
    }

    public static MsnEdit SetRoute(MissionDocument document, int record, short route) =>
        Write(document, record, objective => objective.RouteRef = route);

    // The group the objective's subject is, or belongs to; unset if there is none.
    public static short SubjectGroup(MissionDocument document,
        MissionObjective58 objective)
    {
        MissionLayout layout = document.Layout;
        // A group subject is its own group if it is in row 16. Any other subject gives the group
        // its record sits in, which may itself be unset.
        if (objective.SubjectKind == GroupSubject)
            return layout.Entry(GroupRow, objective.SubjectRef) is null
                ? MissionLayout.Unset : objective.SubjectRef;
        int? subjectRow = objective.SubjectKind switch
        {
            HercSubject => MechRow,
            FlyerSubject => FlyerRow,
            StructureSubject => BaseRow,
            _ => null,
        };
        return subjectRow is not null && layout.Entry(subjectRow.Value, objective.SubjectRef)
            is { Presence.Group: var group }
            ? group
            : MissionLayout.Unset;
    }

    private static MsnEdit Write(MissionDocument document, int record,
        Action<MissionObjective58> write)
    {
        // Called only for its throw, so a missing record fails before Rewrite.
        Record(document, record);
        return document.Rewrite(Row, record, write);
    }
}
