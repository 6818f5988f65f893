using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Edits the action table (row 10), the missions' programming.
///
/// Every other editor here set a value that already existed, somewhere in
/// the file. These add and remove whole records, so <c>Ruler.cs</c>'s
/// ACTION listing reads the areas, targets and message of one trigger
/// through <see cref="Fields"/>, and a record is added or taken away
/// through <see cref="MissionDocument.Append(int,MapObject,out short)"/>
/// and <see cref="MissionDocument.Remove(int,short)"/>.
/// </summary>
public static class ActionEditing
{
    /// <summary>Row 9, the trigger areas.</summary>
    private const int AreaRow = 9;

    /// <summary>Row 10, the triggers.</summary>
    private const int ActionRow = 10;

    /// <summary>Row 11, the countdowns.</summary>
    private const int TimerRow = 11;

    /// <summary>Row 15, the orders.</summary>
    private const int OrderRow = 15;

    /// <summary>Row 16, the groups.</summary>
    private const int GroupRow = 16;

    /// <summary>
    /// Shared by Create, WhyNoAddArea and SetArea, so all three refuse a missing area with the same
    /// words.
    /// </summary>
    private const string NoArea = "That trigger area is not in the mission.";

    /// <summary>A trigger is tested over at most four of its <see cref="MissionAction82.AreaRefs"/>.</summary>
    public const int AreaSlots = 4;

    /// <summary>How many campaign variable changes <see cref="MissionAction82.CounterPairs"/> keeps.</summary>
    public const int Pairs = 10;

    /// <summary>The types are 0 through 10.</summary>
    public const short LastType = 10;

    /// <summary>Such a trigger is tested on the HERC, flyer, structure or group it names.</summary>
    public const short FirstTargetType = 7;

    /// <summary>
    /// Verbs run 0 through 5; SetVerb refuses anything outside that range.
    /// </summary>
    public const short LastVerb = 5;

    /// <summary>
    /// SetPair accepts only these two operations: 5 sets the variable to zero and 6 adds one.
    /// </summary>
    public const short CounterClear = 5;
    public const short CounterIncrement = 6;

    /// <summary>The campaign BRB's counter table.</summary>
    public const int Counters = 1000;

    /// <summary>
    /// A type below FirstTargetType, so a new trigger needs no target and its TargetRef can start
    /// at -1.
    /// </summary>
    public const short NewType = 1;
    public const short NewVerb = 1;

    /// <summary>Campaign variable 0, incremented.</summary>
    public const short NewPairCounter = 0;
    /// <summary>
    /// AddPair writes this with NewPairCounter, so a new pair reads (0, 6).
    /// </summary>
    public const short NewPairOp = CounterIncrement;

    // —— Create / the record ———————————————————————————————————————————

    /// <summary>
    /// A new trigger, appended to the action table.
    ///
    /// It takes an area for its first slot, or -1 for none. It mentions no
    /// target: only the four types that need one point at anything, and it
    /// is chosen with <see cref="SetType"/>.
    /// </summary>
    public static MsnEdit Create(MissionDocument document, short area, out short guid)
    {
        // -1 is allowed and leaves the first slot empty. Any other area must already be in row 9.
        if (area != -1 && document.Layout.Entry(AreaRow, area) == null)
            throw new InvalidOperationException(NoArea);

        // An out parameter cannot be captured by a lambda, so the appended GUID passes through
        // this local. It is copied out only after Change returns.
        short created = -1;
        var edit = document.Change(() =>
        {
            document.Append(ActionRow, NewRecord(area), out created);
        });
        guid = created;
        return edit;
    }

    /// <summary>The record a new trigger starts as.</summary>
    internal static MissionAction82 NewRecord(short area)
    {
        // The record holds eight area slots, but only the first AreaSlots are read. The rest stay
        // -1.
        var areas = Unset(8);
        areas[0] = area;

        // Every reference starts at -1. MessageId 0 reads back as no message, and Unk1A 0 matches
        // the zero pairs that CountPairs would count.
        return new()
        {
            ConditionRef = -1,
            Unk04 = -1,
            Type = NewType,
            Verb = NewVerb,
            AreaRefs = areas,
            Unk1A = 0,
            CounterPairs = Unset(2 * Pairs),
            TextRefs = Unset(5),
            MessageId = 0,
            TargetRef = -1,
        };
    }

    /// <summary>The trigger's record, live in the table.</summary>
    public static MissionAction82 Fields(MissionDocument document, short action)
        => document.Layout.Entry<MissionAction82>(action)?.Fields
            ?? throw new InvalidOperationException("That trigger is not in the mission.");

    // —— The areas it is tested over ———————————————————————————————————

    /// <summary>
    /// The trigger's four slots read as GUIDs.
    ///
    /// A slot the mission does not define reads as -1.
    /// </summary>
    public static short[] Areas(MissionDocument document, short action) =>
        Fields(document, action).AreaRefs.Take(AreaSlots)
            .Select(area => document.Layout.Entry(AreaRow, area) == null ? (short)-1 : area)
            .ToArray();

    /// <summary>
    /// How many slots hold an area, from 0 to <see cref="AreaSlots"/>.
    ///
    /// The slots are filled from slot 1 up, so the filled ones are a prefix
    /// and this is the first slot that is free, or <see cref="AreaSlots"/>
    /// when none is.
    /// </summary>
    public static int FilledAreas(short[] areas)
    {
        // The first -1 ends the prefix. {3, 5, -1, -1} gives 2 and {3, 5, 7, 9} gives 4. An area
        // missing from row 9 also reads -1, so it ends the prefix too.
        int filled = Array.IndexOf(areas, (short)-1);
        return filled < 0 ? areas.Length : filled;
    }

    /// <summary>Why <paramref name="area"/> cannot be added to the trigger, or <c>null</c> when it can be.</summary>
    public static string? WhyNoAddArea(MissionDocument document, short action, short area)
    {
        var areas = Areas(document, action);

        // A full trigger is refused before the area is looked at.
        if (FilledAreas(areas) >= AreaSlots)
            return $"It already tests {AreaSlots} areas, the most it can hold.";

        // -1 is skipped because every empty slot holds it.
        if (area != -1 && areas.Contains(area))
            return "It tests that area already.";

        // -1 passes here. AddArea refuses it on its own.
        return area == -1 || document.Layout.Entry(AreaRow, area) != null
            ? null
            : NoArea;
    }

    /// <summary>The trigger, tested over one more area, put in the first free slot.</summary>
    public static MsnEdit AddArea(MissionDocument document, short action, short area)
    {
        if (area == -1)
            throw new InvalidOperationException("No area was given.");

        if (WhyNoAddArea(document, action, area) is { } why)
            throw new InvalidOperationException(why);

        // Counted again after the checks so the area goes straight after the last filled slot and
        // leaves no gap.
        int slot = FilledAreas(Areas(document, action));
        return document.Change(() => document.SetField(MsnField.ActionArea(slot), action, area));
    }

    /// <summary>
    /// Repoints one of a trigger's four area slots at another area, keeping
    /// its place in the order.
    ///
    /// The rest of the slots are not touched, so the trigger keeps the same
    /// areas in the same order.
    /// </summary>
    public static MsnEdit SetArea(MissionDocument document, short action, int slot, short area)
    {
        var areas = Areas(document, action);

        // Only a filled slot can be repointed. Writing past the prefix would leave a gap that
        // FilledAreas stops at.
        if (slot < 0 || slot >= FilledAreas(areas))
            throw new InvalidOperationException($"There is no area in place {slot + 1}.");

        // An empty slot cannot be made this way. RemoveArea takes an area out.
        if (document.Layout.Entry(AreaRow, area) == null)
            throw new InvalidOperationException(NoArea);

        // The slot's own area is left out of the check, so setting a slot to the area it already
        // holds is allowed.
        if (areas.Where((_, at) => at != slot).Contains(area))
            throw new InvalidOperationException("It tests that area already.");

        return document.Change(() => document.SetField(MsnField.ActionArea(slot), action, area));
    }

    /// <summary>
    /// Takes an area out, closing the gap above it.
    ///
    /// The filled slots stay together from slot 1 up.
    /// </summary>
    public static MsnEdit RemoveArea(MissionDocument document, short action, int slot)
    {
        var areas = Areas(document, action);
        var filled = FilledAreas(areas);

        if (slot < 0 || slot > filled - 1)
            throw new InvalidOperationException($"There is no area in place {slot + 1}.");

        return document.Change(() =>
        {
            // Uses the areas read before Change. Removing slot 0 from {3, 5, 7, -1} writes 5 and 7
            // into slots 0 and 1. Slot 2 is then cleared, giving {5, 7, -1, -1}.
            for (int remaining = slot; remaining < filled - 1; remaining++)
                document.SetField(MsnField.ActionArea(remaining), action, areas[remaining + 1]);

            // When the last filled slot is the one removed, the loop does nothing and only this
            // clear runs.
            document.SetField(MsnField.ActionArea(filled - 1), action, -1);
        });
    }

    // —— The type, and what it may point at ——————————————————————————

    /// <summary>
    /// Five less than the row a type's <see cref="MissionAction82.TargetRef"/>
    /// is a GUID in, or <c>null</c> when the type needs no target.
    ///
    /// 7 is a HERC (row 12), 8 a flyer (row 13), 9 a structure (row 14) and
    /// 10 a group (row 16).
    /// </summary>
    public static int? TargetBlock(short type) => type switch
    {
        7 => 7,
        8 => 8,
        9 => 9,
        10 => TimerRow,
        _ => null,
    };

    /// <summary>Why <paramref name="type"/> cannot be put on the trigger, or <c>null</c> when it can be.</summary>
    public static string? WhyNoType(MissionDocument document, short action, short type)
    {
        if (type < 0 || type > LastType)
            return $"A type is 0 to {LastType}.";

        // The target check applies only when the type changes. Keeping the same type is left to
        // SetType, which refuses it with its own message.
        if (TargetBlock(type) is { } block
            && Fields(document, action).Type != type
            && FirstTarget(document, block) == -1)
            return $"The mission has no {TargetKind(type)} to be its target.";

        return null;
    }

    /// <summary>The first GUID in a block's row, or -1 when it has none.</summary>
    private static short FirstTarget(MissionDocument document, int block) =>
        document.Layout.Entries(block + 5)?.Count is > 0
            ? document.Layout.Entries(block + 5)![0].Guid
            : (short)-1;

    /// <summary>What a type is tested on, for a message that has to name one without the number behind it.</summary>
    public static string TargetKind(short type) => type switch
    {
        7 => "HERC",
        8 => "flyer",
        9 => "structure",
        _ => "group",
    };

    /// <summary>
    /// Puts a type on the trigger.
    ///
    /// <see cref="MissionAction82.TargetRef"/> belongs to types 7 through 10
    /// alone, so it is repointed through the block the new type names: at its
    /// first record, and at -1 when the new type names no target at all.
    /// </summary>
    public static MsnEdit SetType(MissionDocument document, short action, short type)
    {
        if (WhyNoType(document, action, type) is { } why)
            throw new InvalidOperationException(why);

        // Without this, reapplying the type would silently move TargetRef back to the first
        // record.
        if (Fields(document, action).Type == type)
            throw new InvalidOperationException("It is that type already.");

        // Computed before Change. Type 7 reads row 12, and type 10 gives 11, which reads row 16.
        short target = TargetBlock(type) is { } block ? FirstTarget(document, block) : (short)-1;

        return document.Change(() =>
        {
            // Type and target are written in one Change so they stay in step.
            document.SetField(MsnField.ActionType, action, type);
            document.SetField(MsnField.ActionTarget, action, target);
        });
    }

    /// <summary>
    /// The record the trigger is tested on, or -1 when its type names no
    /// target or the one it names is not in the mission.
    /// </summary>
    public static short Target(MissionDocument document, short action)
    {
        var @record = Fields(document, action);
        // A stale TargetRef, or one left from a type with no target, reads as -1.
        return TargetBlock(@record.Type) is { } block
            && document.Layout.Entry(block + 5, @record.TargetRef) != null
            ? @record.TargetRef
            : (short)-1;
    }

    /// <summary>Points the trigger at another record of the type it already has.</summary>
    public static MsnEdit SetTarget(MissionDocument document, short action, short target)
    {
        // Change the type with SetType first. That already points TargetRef at the first record of
        // the right row.
        if (TargetBlock(Fields(document, action).Type) is not { } block)
            throw new InvalidOperationException("Only a trigger tested on a particular HERC, flyer, structure or group has a target.");

        // Looked up in the row the current type names, 5 past its block.
        if (document.Layout.Entry(block + 5, target) == null)
            throw new InvalidOperationException("That target is not in the mission.");

        return document.Change(() => document.SetField(MsnField.ActionTarget, action, target));
    }

    // —— The verb, which of the arrivals fires it ———————————————————————

    /// <summary>
    /// Which of the arrivals fires a trigger, 0 through 5.
    ///
    /// This is what the listing's ON column reads.
    /// </summary>
    public static MsnEdit SetVerb(MissionDocument document, short action, short verb)
    {
        if (verb < 0 || verb > LastVerb)
            throw new ArgumentOutOfRangeException(nameof(verb), verb, $"An arrival is 0 to {LastVerb}.");

        // Called only so a missing trigger throws before any edit is made.
        Fields(document, action);
        return document.Change(() => document.SetField(MsnField.ActionVerb, action, verb));
    }

    /// <summary>
    /// A trigger's ten campaign variable changes, in slot order, (-1, -1) for
    /// an empty slot.
    /// </summary>
    public static (short Counter, short Op)[] CounterPairs(MissionDocument document, short action)
    {
        var pairs = Fields(document, action).CounterPairs;
        // The pairs are flat, a counter followed by its operation. Slot 3 reads words 6 and 7.
        return Enumerable.Range(0, Pairs).Select(slot => (pairs[slot * 2], pairs[slot * 2 + 1])).ToArray();
    }

    /// <summary>
    /// The pairs up to the last one that writes something, which is how many
    /// a trigger lists.
    /// </summary>
    public static int FilledPairs(IReadOnlyList<(short Counter, short Op)> pairs)
    {
        // Scans from the end, so an empty pair between filled ones still counts. (0, 6), (-1, -1),
        // (4, 5) gives 3.
        for (int filled = pairs.Count - 1; filled >= 0; filled--)
        {
            if (pairs[filled] != (-1, -1))
                return filled + 1;
        }

        return 0;
    }

    /// <summary>
    /// Full once the last slot is used, even if an earlier one is empty, because AddPair only
    /// writes after the last filled slot.
    /// </summary>
    public static string? WhyNoAddPair(MissionDocument document, short action) =>
        FilledPairs(CounterPairs(document, action)) >= Pairs
            ? $"It already lists {Pairs} campaign variable changes, the most it can hold."
            : null;

    /// <summary>A new campaign variable change, variable 0 incremented.</summary>
    public static MsnEdit AddPair(MissionDocument document, short action)
    {
        if (WhyNoAddPair(document, action) is { } why)
            throw new InvalidOperationException(why);

        // Counted from the pairs read here. CountPairs rereads the record after the writes.
        int slot = FilledPairs(CounterPairs(document, action));

        return document.Change(() =>
        {
            document.SetField(MsnField.ActionCounter(slot), action, NewPairCounter);
            document.SetField(MsnField.ActionCounterOp(slot), action, NewPairOp);
            // Runs after both writes so Unk1A counts the new pair.
            CountPairs(document, action);
        });
    }

    /// <summary>
    /// Rewrites one change; 5 clears the variable, 6 adds 1.
    ///
    /// The campaign table is the BRB's, <see cref="Counters"/> of them, so a
    /// variable is 0 to <see cref="Counters"/> - 1.
    /// </summary>
    public static MsnEdit SetPair(MissionDocument document, short action, int slot, short counter, short op)
    {
        // A rewrite keeps the pair filled, since counter is at least 0. The count does not change
        // and so is not recounted.
        if (slot < 0 || slot >= FilledPairs(CounterPairs(document, action)))
            throw new InvalidOperationException($"There is no campaign variable write {slot + 1}.");

        // The BRB table gives 0 to 999.
        if (counter < 0 || counter >= Counters)
            throw new ArgumentOutOfRangeException(nameof(counter), counter, $"A campaign variable is 0 to {Counters - 1}.");

        if (op is not (CounterClear or CounterIncrement))
            throw new ArgumentOutOfRangeException(nameof(op), op, "An operation is 5 (clear) or 6 (+1).");

        return document.Change(() =>
        {
            document.SetField(MsnField.ActionCounter(slot), action, counter);
            document.SetField(MsnField.ActionCounterOp(slot), action, op);
        });
    }

    /// <summary>
    /// Takes a write out, closing the gap above it.
    ///
    /// The slots are filled from slot 0 up, so the rest move down one and the
    /// last one is cleared.
    /// </summary>
    public static MsnEdit RemovePair(MissionDocument document, short action, int slot)
    {
        var pairs = CounterPairs(document, action);
        var filled = FilledPairs(pairs);

        if (slot < 0 || slot > filled - 1)
            throw new InvalidOperationException($"There is no campaign variable write {slot + 1}.");

        return document.Change(() =>
        {
            // Shifts from the copy read before Change. With 3 filled, removing slot 1 moves slot 2
            // down and clears slot 2.
            for (int remaining = slot; remaining < filled - 1; remaining++)
            {
                document.SetField(MsnField.ActionCounter(remaining), action, pairs[remaining + 1].Counter);
                document.SetField(MsnField.ActionCounterOp(remaining), action, pairs[remaining + 1].Op);
            }

            document.SetField(MsnField.ActionCounter(filled - 1), action, -1);
            document.SetField(MsnField.ActionCounterOp(filled - 1), action, -1);
            // Recounted rather than decreased by one, because an empty pair that moves down can
            // become the last and shorten the list further.
            CountPairs(document, action);
        });
    }

    /// <summary>The message it shows, -1 for none.</summary>
    public static short Message(MissionDocument document, short action) =>
        (short)(Fields(document, action).MessageId - 1);

    /// <summary>Changes the message line the trigger shows when it fires.</summary>
    public static MsnEdit SetMessage(MissionDocument document, short action, short id)
    {
        // short.MaxValue is refused so id + 1 always fits and the checked cast never throws. -1 is
        // stored as 0.
        if (id < -1 || id >= short.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(id), id, "A message id is 0 or more, or -1 for none.");

        Fields(document, action);

        return document.Change(() => document.SetField(MsnField.ActionMessage, action, checked((short)(id + 1))));
    }

    // —— What reads it —————————————————————————————————————————————————

    /// <summary>
    /// What names an action: the countdowns it starts, the groups it
    /// deploys, the roster entries it engages or relieves, and the
    /// orders it triggers. Every one names it by <see cref="MissionAction82.GUID"/>.
    /// </summary>
    /// <param name="document">The mission.</param>
    /// <param name="action">The trigger's <see cref="MissionAction82.GUID"/>.</param>
    /// <returns>The names, as record ids.</returns>
    public static ActionNamers Namers(MissionDocument document, short action)
    {
        var mission = document.Mission;

        // Unset references hold -1, so asking for -1 would match every empty reference. None is
        // reported instead.
        if (action == -1)
            return new ActionNamers([], [], [], []);

        // A countdown names the trigger either as the one that starts it or in its sequence.
        var timers = Referencing(mission.ActionTimers, TimerRow, timer => timer.PrimaryActionRef == action || timer.SequenceRefs.Contains(action));
        var groups = Referencing(mission.Groups, GroupRow, group => group.DeploymentActionRef == action);
        // Rows 12 to 14 are the rosters. An entry counts if the trigger engages it or fires on its
        // defeat.
        var objects = Referencing(mission.Mechs, 12, mec => mec.EngagementActionRef == action || mec.DefeatActionRef == action)
            .Concat(Referencing(mission.Flyers, 13, flyer => flyer.EngagementActionRef == action || flyer.DefeatActionRef == action))
            .Concat(Referencing(mission.Bases, 14, structure => structure.EngagementActionRef == action || structure.DefeatActionRef == action))
            .ToList();
        var orders = Referencing(mission.Orders, OrderRow, order => order.ActionRef == action);

        return new ActionNamers(timers, groups, objects, orders);
    }

    /// <summary>
    /// Deletes the trigger from the action table (row 10), and with it the
    /// lines no other record references.
    ///
    /// The lines it owned are its <see cref="MissionAction82.TextRefs"/>;
    /// <see cref="MissionTextEditing.RemoveUnreferenced"/> drops those that
    /// nothing else names.
    /// </summary>
    public static MsnEdit Delete(MissionDocument document, short action)
    {
        // Checked before Change so a refused delete makes no edit.
        CheckUnreferenced(document, action);

        return document.Change(() => RemoveRecords(document, action));
    }

    /// <summary>
    /// Deletes the trigger and the lines no other record references, with no
    /// pending edit of its own, so it becomes part of the caller's edit.
    /// </summary>
    internal static void RemoveRecords(MissionDocument document, short action)
    {
        // Checked again because internal callers reach this without Delete.
        CheckUnreferenced(document, action);

        // The lines are gathered before Remove, while the record is still in the table. -1 and
        // repeats are dropped.
        var texts = document.Mission.Actions?
            .Where(record => record.GUID == action)
            .SelectMany(record => record.TextRefs)
            .Where(id => id != -1)
            .Distinct()
            .ToList() ?? [];

        document.Remove(ActionRow, action);
        // Runs after the trigger is gone, so its own references no longer keep its lines alive.
        MissionTextEditing.RemoveUnreferenced(document, texts);
    }

    private static void CheckUnreferenced(MissionDocument document, short action)
    {
        // A named trigger would leave those records pointing at a GUID that is no longer in row
        // 10.
        if (Namers(document, action) is { Any: true })
            throw new InvalidOperationException("That trigger is referenced by a countdown, a group, an object or an order.");
    }

    /// <summary>
    /// Keeps Unk1A equal to the record's FilledPairs. That is at most Pairs, so the checked cast
    /// never throws.
    /// </summary>
    private static void CountPairs(MissionDocument document, short action) =>
        document.RewriteEvery<MissionAction82>(ActionRow, action,
            record => record.Unk1A = checked((short)FilledPairs(Enumerable.Range(0, Pairs)
                .Select(slot => (record.CounterPairs[slot * 2], record.CounterPairs[slot * 2 + 1])).ToList())));

    /// <summary>
    /// -1 is the empty marker in every reference array here.
    /// </summary>
    private static short[] Unset(int count) => Enumerable.Repeat((short)-1, count).ToArray();

    /// <summary>
    /// Every slot whose record <paramref name="references"/> accepts, as
    /// record ids in row <paramref name="number"/>.
    /// </summary>
    internal static List<MsnRecordId> Referencing<T>(T?[]? row, int number, Func<T, bool> references)
    {
        List<MsnRecordId> found = [];

        // A missing row reads as empty, and empty slots are skipped.
        for (int slot = 0; slot < (row ?? []).Length; slot++)
        {
            var @record = row![slot];
            if (@record != null && references(@record))
                found.Add(new MsnRecordId(number, slot));
        }

        return found;
    }
}
